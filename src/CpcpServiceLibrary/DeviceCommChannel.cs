/*
 * Holds one communication channel's addressing and identity as plain settable properties, plus a
 * small value type that groups a channel selection with an address and port. A channel can be
 * built empty, filled from an operating-system network adapter through CommChannelUtilities
 * lookups, or copied property by property from another channel. The copy constructor carries every
 * property, including the IPv6 prefix, CCM identifier and CCM state that the adapter constructor
 * never assigns.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CpcpUtilities;

namespace CpcpServiceLibrary
{
	public class DeviceCommChannel
	{
		//*********************************
		// Public members
		//*********************************
		// Public constructors
		public DeviceCommChannel()
		{
		}

		public DeviceCommChannel(NetworkInterface adapter)
		{
			// A null adapter leaves every property at its default: null strings, zero numbers and
			// Guid.Empty, the same as the parameterless constructor.
			if (adapter != null)
			{
				ChannelType = CommChannelUtilities.GetChannelTypeFromInterface(adapter);
				IPAddressV4 = CommChannelUtilities.GetIpV4AddressFromInterface(adapter);
				IPv4SubnetPrefix = CommChannelUtilities.GetIpV4SubnetPrefixFromInterface(adapter);
				IPAddressV6 = CommChannelUtilities.GetIpV6AddressFromInterface(adapter);
				Port = 0;
				DomainName = CommChannelUtilities.GetDomainNameFromInterface(adapter);
				// An empty domain name is turned into null, so an empty value and a missing one
				// are stored the same way.
				if (DomainName == string.Empty)
				{
					DomainName = null;
				}
				Ssid = "";
				OSDisplayName = adapter.Name;
				System.Guid interfaceGuid = System.Guid.Empty;
				// The adapter Id is kept only if it parses as a Guid; otherwise OSIdentifier stays
				// Guid.Empty.
				bool isGuid = System.Guid.TryParse(adapter.Id, out interfaceGuid);
				if (isGuid)
				{
					OSIdentifier = interfaceGuid;
				}
			}
		}

		/// <summary>
		/// toCopy is dereferenced directly, so it must not be null.
		/// </summary>
		public DeviceCommChannel(DeviceCommChannel toCopy)
		{
			ChannelType = toCopy.ChannelType;
			IPAddressV4 = toCopy.IPAddressV4;
			IPv4SubnetPrefix = toCopy.IPv4SubnetPrefix;
			IPAddressV6 = toCopy.IPAddressV6;
			IPv6SubnetPrefix = toCopy.IPv6SubnetPrefix;
			Port = toCopy.Port;
			DomainName = toCopy.DomainName;
			Ssid = toCopy.Ssid;
			OSDisplayName = toCopy.OSDisplayName;
			OSIdentifier = toCopy.OSIdentifier;
			CcmIdentifier = toCopy.CcmIdentifier;
			CcmChannelState = toCopy.CcmChannelState;
		}

		// Public properties
		public CpcpAPI.CommChannelType ChannelType { get; set; }
		public string IPAddressV4 { get; set; }
		public int IPv4SubnetPrefix { get; set; }
		public string IPAddressV6 { get; set; }
		public int IPv6SubnetPrefix { get; set; }
		public ushort Port { get; set; }
		public string DomainName { get; set; }
		public string Ssid { get; set; }
		public string OSDisplayName { get; set; }
		public System.Guid OSIdentifier { get; set; }
		public string CcmIdentifier { get; set; }
		public CpcpAPI.CommChannelState CcmChannelState { get; set; }

	}

	public struct ChannelRange
	{
		public CpcpAPI.CommChannelSelectionType channelType;
		public string ipAddress;
		public ushort port;
		public ChannelRange(CpcpAPI.CommChannelSelectionType channelType, string ipAddress, ushort port)
		{
			this.channelType = channelType;
			this.ipAddress = ipAddress;
			this.port = port;
		}

	}


}
