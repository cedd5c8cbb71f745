/*
 * Calls ApiChecks and CommChannelUtilities directly, with no running service; these tests are in
 * no collection, so they do not wait for the service fixture. Each assertion pins one rule, with a
 * concrete input and its expected output.
 */
using System.Linq;
using System.Net.NetworkInformation;
using CpcpAPI;
using CpcpUtilities;
using Xunit;

namespace CpcpService.Tests
{
    // The rules that the find jobs and the channel jobs rest on, through the real classes
    public class RuleTests
    {
        [Fact]
        public void ValidateUrlKeepsOrAddsThePortAndRefusesOtherSchemesAndGarbage()
        {
            Assert.Equal("http://192.168.1.5:8080", ApiChecks.ValidateUrl("http://192.168.1.5:8080", "3702"));
            Assert.Equal("http://localhost:3702", ApiChecks.ValidateUrl("localhost", "3702"));
            Assert.Equal("http://myhost:8080", ApiChecks.ValidateUrl("MyHost:8080", "3702"));
            Assert.Null(ApiChecks.ValidateUrl("ftp://localhost", "3702"));
            Assert.Null(ApiChecks.ValidateUrl("http://bad host:x", "3702"));
            Assert.Null(ApiChecks.ValidateUrl(null, "3702"));
        }

        [Fact]
        public void ChannelSelectionRules()
        {
            // VPN is an accepted selection type and Bluetooth is not; ALL_CHANNELS takes in every
            // channel type and NO_CHANNELS takes in none.
            Assert.True(CommChannelUtilities.IsChannelSelectionTypeValid(CommChannelSelectionType.VPN_CHANNELS));
            Assert.False(CommChannelUtilities.IsChannelSelectionTypeValid(CommChannelSelectionType.BLUETOOTH_CHANNELS));

            Assert.True(CommChannelUtilities.IsChannelTypeInSelectionType(CommChannelType.WIFI, CommChannelSelectionType.ALL_CHANNELS));
            Assert.True(CommChannelUtilities.IsChannelTypeInSelectionType(CommChannelType.ETHERNET, CommChannelSelectionType.ETHERNET_CHANNELS));
            Assert.False(CommChannelUtilities.IsChannelTypeInSelectionType(CommChannelType.ETHERNET, CommChannelSelectionType.WIFI_CHANNELS));
            Assert.False(CommChannelUtilities.IsChannelTypeInSelectionType(CommChannelType.ETHERNET, CommChannelSelectionType.NO_CHANNELS));

            // Only IPv4 addresses pass; an IPv6 address, free text and null are all refused.
            Assert.True(CommChannelUtilities.IsValidIpAddress("10.0.0.1"));
            Assert.False(CommChannelUtilities.IsValidIpAddress("fe80::1"));
            Assert.False(CommChannelUtilities.IsValidIpAddress("not an address"));
            Assert.False(CommChannelUtilities.IsValidIpAddress(null));

            // The loopback adapter lists ::1 after 127.0.0.1
            NetworkInterface loopback = NetworkInterface.GetAllNetworkInterfaces().First(a => a.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            Assert.Equal("255.0.0.0", CommChannelUtilities.GetNetMaskFromInterface(loopback));
        }
    }
}
