/*
 * Checks the service's client-facing calls against a host shared through the "Running service"
 * xUnit collection: registration and the handle format, version compatibility, channel listing and
 * selection, and disconnect. Each test opens its own TestClient and disposes it at the end. The
 * channel test matches what the service reports against the machine's own IPv4 adapter addresses.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CpcpAPI;
using CpcpServiceLibrary;
using Xunit;

namespace CpcpService.Tests
{
    // Registration, compatibility, channels and disconnect against the running service
    [Collection("Running service")]
    public class ServiceTests
    {
        // The IPv4 addresses of the adapters that the start hands to CCM (all but loopback)
        internal static string[] AdapterAddresses()
        {
            // Collects every unicast address of every adapter and keeps the IPv4 ones other than
            // 127.0.0.1. They are returned as strings so they compare directly with a channel's
            // ipV4address.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.Address.ToString() != "127.0.0.1")
                .Select(unicast => unicast.Address.ToString()).ToArray();
        }

        [Fact]
        public void RegisterGivesAHandleAndRefusesOneThatIsNoUuid()
        {
            using (TestClient client = new TestClient())
            {
                Assert.Equal(0, client.Register("Registered", "Tool").errorCode);
                Assert.True(CpcpUtilities.ApiChecks.IsGuid(client.Handle));
            }
            using (TestClient client = new TestClient())
            {
                // A second client is used because the first one already holds a handle. Asking for
                // "not-a-uuid" as the handle must be refused with CPCP_BAD_HANDLE.
                Assert.Equal((int)CpcpError.CPCP_BAD_HANDLE, client.Register("Refused", "Tool", TestClient.AllCallbacks, "not-a-uuid").errorCode);
            }
        }

        [Fact]
        public void CheckCompatibilityAcceptsTheSameOrOlderMinorVersionOnly()
        {
            using (TestClient client = new TestClient())
            {
                // Only the minor and patch parts vary against major 1. 1.2.0 and 1.1.5 pass while
                // 1.3.0 and 2.0.0 fail, so the highest accepted version is major 1, minor 2, and
                // the patch part does not matter.
                Assert.True(client.Service.svcCheckCompatibility("1.2.0"));
                Assert.True(client.Service.svcCheckCompatibility("1.1.5"));
                Assert.False(client.Service.svcCheckCompatibility("1.3.0"));
                Assert.False(client.Service.svcCheckCompatibility("2.0.0"));
            }
        }

        [Fact]
        public void ChannelsListTheAdaptersHandedToCcmAndFollowSetCommChannel()
        {
            using (TestClient client = TestClient.Registered("Channels"))
            {
                svcCommChannelDescription[] channels;
                Assert.Equal(0, client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, false, out channels).errorCode);
                // Picks the first reported channel whose address belongs to a local adapter. First
                // throws if none matches, which fails the test on a machine with no non-loopback
                // IPv4 adapter.
                svcCommChannelDescription ethernet = channels.First(channel => AdapterAddresses().Contains(channel.configuration.ipV4address));
                Assert.Equal((int)CommChannelType.ETHERNET, ethernet.type);
                Assert.Equal((int)CommChannelState.COMM_CHANNEL_ACTIVE, ethernet.state);

                client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.WIFI_CHANNELS, false, out channels);
                Assert.Empty(channels);

                // With the third argument true, the ethernet channel is listed before the
                // svcSetCommChannel call with false and missing after it.
                client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, true, out channels);
                Assert.Contains(channels, channel => channel.identifier == ethernet.identifier);
                Assert.Equal(0, client.Service.svcSetCommChannel(client.Handle, ethernet.identifier, false).errorCode);
                client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, true, out channels);
                Assert.DoesNotContain(channels, channel => channel.identifier == ethernet.identifier);

                // A UUID-shaped identifier that matches none of the reported channels is answered
                // with CPCP_UNKNOWN_COMM_CHANNEL.
                Assert.Equal((int)CpcpError.CPCP_UNKNOWN_COMM_CHANNEL,
                    client.Service.svcSetCommChannel(client.Handle, "00000000-0000-4000-8000-000000000000", true).errorCode);
            }
        }

        [Fact]
        public void DisconnectMakesTheHandleUnknownToTheCore()
        {
            using (TestClient client = TestClient.Registered("Leaving"))
            {
                // After disconnect, later calls reject the same handle, shown here by
                // svcGetCommChannels returning CPCP_BAD_HANDLE.
                client.Service.svcDisconnect(client.Handle);
                svcCommChannelDescription[] channels;
                Assert.Equal((int)CpcpError.CPCP_BAD_HANDLE,
                    client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, false, out channels).errorCode);
            }
        }
    }
}
