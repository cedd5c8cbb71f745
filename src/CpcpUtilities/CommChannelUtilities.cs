using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;    // NetworkInterface
using System.Net.Sockets;               // AddressFamily
using System.Threading;                 // Thread
using System.Management;

namespace CpcpUtilities
{
    /// <summary>
    /// Class to identify communicating channels
    /// </summary>
    internal class CommChannelUtilities
    {
        #region network Interface helpers

        public static string loopbackIpAddress = "127.0.0.1";
        public static string isatapString = "isatap";

        internal const int MinimumSubnetPrefix = 8;

        private const int maxTimeToWait = 10;

        /// <summary>
        /// Check for a valid IPv4 IP Address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsValidIpAddress(string ipAddress)
        {
            // Null or empty input returns false rather than throwing.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }

            IPAddress address;

            try
            {
                address = IPAddress.Parse(ipAddress);
            }
            catch
            {
                return false;
            }
            // must be IPv4. No broadcast or any other type of Address family is supported
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Only IPv6 is rejected; any other address that parses is accepted.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check if IP address is null/Empty/Zero
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsIpAddressNullEmptyZero(string ipAddress)
        {
            bool ret = false;

            if (string.IsNullOrEmpty(ipAddress))
            {
                ret = true;
            }
            else if (ipAddress == "0.0.0.0")
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Check if the port number is valid
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsValidPortNumber(uint port)
        {
            // Zero passes; only values above 65535 are rejected.
            if (port > 0xFFFF)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validate selection type
        /// </summary>
        /// <param name="selectionType"></param>
        /// <returns></returns>
        public static bool IsChannelSelectionTypeValid(CpcpAPI.CommChannelSelectionType selectionType)
        {
            bool ret = false;

            switch (selectionType)
            {
                case CpcpAPI.CommChannelSelectionType.ANY_CHANNEL:
                case CpcpAPI.CommChannelSelectionType.ETHERNET_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.WIFI_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.ALL_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.NO_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.VPN_CHANNELS:
                    {
                        ret = true;
                        break;
                    }
                // These types are rejected here even though IsChannelTypeInSelectionType can match
                // them.
                case CpcpAPI.CommChannelSelectionType.CELLULAR_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.BLUETOOTH_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.NFC_CHANNELS:
                case CpcpAPI.CommChannelSelectionType.MODEM_CHANNELS:
                default:
                    {
                        // Currently not supported
                        ret = false;
                        break;
                    }
            }

            return ret;
        }

        /// <summary>
        /// Check if a given CommChannelType is part of the selection type
        /// </summary>
        /// <param name="channelType"></param>
        /// <param name="selectionType"></param>
        /// <returns></returns>
        public static bool IsChannelTypeInSelectionType(CpcpAPI.CommChannelType channelType,
                                                        CpcpAPI.CommChannelSelectionType selectionType)
        {
            bool ret = false;

            switch (selectionType)
            {
                // ANY_CHANNEL and ALL_CHANNELS match every channel type, including
                // UNKNOWN_CHANNEL.
                case CpcpAPI.CommChannelSelectionType.ANY_CHANNEL:
                case CpcpAPI.CommChannelSelectionType.ALL_CHANNELS:
                    {
                        ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.NO_CHANNELS:
                    {
                        ret = false;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.BLUETOOTH_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.BLUETOOTH) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.CELLULAR_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.CELLULAR) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.ETHERNET_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.ETHERNET) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.MODEM_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.MODEM) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.NFC_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.NFC) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.WIFI_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.WIFI) ret = true;
                        break;
                    }
                case CpcpAPI.CommChannelSelectionType.VPN_CHANNELS:
                    {
                        if (channelType == CpcpAPI.CommChannelType.VPN) ret = true;
                        break;
                    }
                default:
                    {
                        ret = false;
                        break;
                    }
            }

            return ret;
        }

        /// <summary>
        /// Gets the first IPv4 address of the adapter
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static string GetIpV4AddressFromInterface(NetworkInterface adapter)
        {
            string adapterIp = "";

            // retrieve the adapter's addresses and properties
            IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

            foreach (IPAddressInformation addressInfo in adapterProperties.UnicastAddresses)
            {

                // Takes the first IPv4 address in the adapter's list order; an adapter without one
                // gives an empty string.
                if (addressInfo.Address.AddressFamily.Equals(AddressFamily.InterNetwork))  // retrieve IPv4 adapterIp
                {
                    adapterIp = addressInfo.Address.ToString();
                    break;
                }
            }

            return adapterIp;
        }

        /// <summary>
        /// Converts the IPv4 subnet mask of the adapter into a prefix size
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static int GetIpV4SubnetPrefixFromInterface(NetworkInterface adapter)
        {
            IPAddress mask = null;
            int subnetPrefix = 0;

            IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
            string adapterIpv4Address = GetIpV4AddressFromInterface(adapter);

            foreach (var ip in adapterProperties.UnicastAddresses)
            {
                // The mask comes from the same entry GetIpV4AddressFromInterface chose.
                if (ip.Address.AddressFamily.Equals(AddressFamily.InterNetwork) && adapterIpv4Address == ip.Address.ToString())
                {
                    mask = ip.IPv4Mask;
                    break;
                }
            }

            string maskIp;
            string maskBinaryString;

            // convert mask into CIDR
            if (mask != null) //  if we were able to find the matching subnet
            {
                maskIp = mask.ToString();

                maskBinaryString = "";
                foreach (var octet in maskIp.Split('.'))
                {
                    maskBinaryString += Convert.ToString(Convert.ToByte(octet), 2);
                }
                subnetPrefix = maskBinaryString.Replace("0", string.Empty).Length;
            }

            // Returns 0 when the adapter has no IPv4 address.
            return subnetPrefix;
        }
        /// <summary>
        /// Gets the first IPv6 address of the adapter
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static string GetIpV6AddressFromInterface(NetworkInterface adapter)
        {
            string adapterIp = "";

            // retrieve the adapter's addresses and properties
            IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

            foreach (IPAddressInformation addressInfo in adapterProperties.UnicastAddresses)
            {

                if (addressInfo.Address.AddressFamily.Equals(AddressFamily.InterNetworkV6))  // retrieve IPv6 adapterIp
                {
                    adapterIp = addressInfo.Address.ToString();
                    break;
                }
            }

            return adapterIp;
        }

        /// <summary>
        /// Gets the subnet mask
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static string GetNetMaskFromInterface(NetworkInterface adapter)
        {
            // retrieves subnet masks of IPv4 addresses associated with a network adapter
            // to retrieve the subnet masks, we need to obtain the index of the  IPv4 address
            // that each subnet mask is associated with
            // enumerate all addresses associated with the current network adapter
            string subnetMask = "";

            // retrieve the adapter's addresses and properties
            UnicastIPAddressInformationCollection unicastAddresses = adapter.GetIPProperties().UnicastAddresses;

            foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses)
            {
                if (unicastAddress.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    // Uses the mask of the first IPv4 entry only; the result is empty when there
                    // is none.
                    subnetMask = unicastAddress.IPv4Mask.ToString();
                    break;
                }
            }

            return subnetMask;
        }

        /// <summary>
        /// Gets Domain Name
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static string GetDomainNameFromInterface(NetworkInterface adapter)
        {
            IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

            return adapterProperties.DnsSuffix;

        }

        /// <summary>
        /// Gets the SSID of a wi-fi adapter
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static string GetSsidFromInterface(NetworkInterface adapter)
        {
            string ssid = "";

            if (adapter.NetworkInterfaceType.Equals(NetworkInterfaceType.Wireless80211))
            {
                // We do not really need this at this time
            }

            return ssid;
        }


        /// <summary>
        /// Gets Channel Type from os adapter 
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static CpcpAPI.CommChannelType GetChannelTypeFromInterface(NetworkInterface adapter)
        {
            // Get this adapter's Channel Type
            // Mapping this to CPCP's CommChannelType

            CpcpAPI.CommChannelType channelType;
            NetworkInterfaceType ifType = adapter.NetworkInterfaceType;

            switch (ifType)
            {
                // Loopback, Tunnel and the DSL, ISDN and ATM types are all reported as ETHERNET.
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.TokenRing:
                case NetworkInterfaceType.Fddi:
                case NetworkInterfaceType.BasicIsdn:
                case NetworkInterfaceType.PrimaryIsdn:
                case NetworkInterfaceType.Loopback:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.Atm:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.Isdn:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.AsymmetricDsl:
                case NetworkInterfaceType.RateAdaptDsl:
                case NetworkInterfaceType.SymmetricDsl:
                case NetworkInterfaceType.VeryHighSpeedDsl:
                case NetworkInterfaceType.IPOverAtm:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.Tunnel:
                case NetworkInterfaceType.MultiRateSymmetricDsl:
                case NetworkInterfaceType.HighPerformanceSerialBus:
                    {
                        channelType = CpcpAPI.CommChannelType.ETHERNET;
                        break;
                    }
                case NetworkInterfaceType.Wireless80211:
                    {
                        channelType = CpcpAPI.CommChannelType.WIFI;
                        break;
                    }
                case NetworkInterfaceType.Slip:
                case NetworkInterfaceType.GenericModem:
                    {
                        channelType = CpcpAPI.CommChannelType.MODEM;
                        break;
                    }
                // PPP links are reported as VPN; GetInterfaceById also skips its WMI address check
                // for them.
                case NetworkInterfaceType.Ppp:
                    {
                        channelType = CpcpAPI.CommChannelType.VPN;
                        break;
                    }
                case NetworkInterfaceType.Unknown:
                default:
                    {
                        channelType = CpcpAPI.CommChannelType.UNKNOWN_CHANNEL;
                        break;
                    }
            }

            return channelType;
        }

        /// <summary>
        /// Gets the list of Adapters to be used by DHCP Client
        /// </summary>
        /// <param name="channelType"></param>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static List<NetworkInterface> GetChannelList(CpcpAPI.CommChannelSelectionType channelType, string ipAddress)
        {
            bool filterIpAddress = false;
            List<NetworkInterface> dhcpClientAdapterList = new List<NetworkInterface>();

            try
            {
                // NO_CHANNELS returns before the address is examined, so an invalid address raises
                // no error in that case.
                if (channelType == CpcpAPI.CommChannelSelectionType.NO_CHANNELS)
                {
                    // return an empty list.
                    return dhcpClientAdapterList;
                }

                if (IsIpAddressNullEmptyZero(ipAddress))
                {
                    filterIpAddress = false;
                }
                else
                {
                    if (IsValidIpAddress(ipAddress))
                    {
                        filterIpAddress = true;
                    }
                    else
                    {
                        throw new ArgumentException("Invalid IP Address");
                    }
                }

                // start getting the adapters

                NetworkInterface[] adapterList = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in adapterList)
                {
                    string adapterIp = "";
                    CpcpAPI.CommChannelType chType = GetChannelTypeFromInterface(adapter);

                    // Fetch Adapter IP Address
                    IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                    // Only the adapter's first IPv4 address takes part in the loopback test and
                    // the IP filter below.
                    foreach (IPAddressInformation ip in adapterProperties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                        {
                            adapterIp = ip.Address.ToString();
                            break;
                        }
                    }

                    //  ignore if this adapter's IP address is loopback
                    if (adapterIp == loopbackIpAddress)
                    {
                        continue; //  skip adapter
                    }

                    // Adapters whose name begins with "vmware" in any letter case are skipped.
                    string adapterNameInLowerCases = adapter.Name.ToLower();

                    //  ignore VMware adapters and loopback addresses
                    if (adapterNameInLowerCases.StartsWith("vmware") || adapterIp == loopbackIpAddress)
                    {
                        continue; //  skip adapter
                    }

                    // Filter for Channel Type
                    bool filterType = false;
                    bool ipMatches = false;

                    // An adapter is listed only when both its channel type and its address pass.
                    filterType = IsChannelTypeInSelectionType(chType, channelType);

                    // Filter for Adapter IP Address alone skip if the user has selected a specific channel
                    // ie., the configured "Allowed Channels" parameter is populated with a specific channel, 
                    // homenet, etc. Here in this case the explicit ip address has to be configured for the matching
                    // channel in order to have an affect.

                    if (!filterIpAddress)
                    {
                        // User has not picked IP Address for filtering
                        ipMatches = true;
                    }
                    else
                    {
                        if (ipAddress == adapterIp)
                        {
                            ipMatches = true;
                        }
                    }


                    if (filterType) // Filtered based on Channel Type
                    {
                        if (ipMatches) // Filtered based on IP Address
                        {
                            dhcpClientAdapterList.Add(adapter);
                        }
                    }

                }

                return dhcpClientAdapterList;
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// returns a NetworkInterface based on id of a given NetworkInterface.
        /// 
        /// </summary>
        /// <param name="adapterId">specifies the network adapter id of the NetworkInterface that we need to identify</param>
        /// <returns>NetworkInterface with given adapter id
        ///         otherwise null</returns>
        public static NetworkInterface GetInterfaceById(Guid adapterId)
        {
            // Polls every 200 ms, up to 50 times (about 10 seconds), for an adapter whose Id
            // parses to the given GUID.
            NetworkInterface retAdapter = null;
            int currentWaitCount = 0;

            //  we will try for max 10 seconds (50 * 200) to find the network interface with the given id.
            while (retAdapter == null && currentWaitCount < 50)
            {
                NetworkInterface[] adapterList = NetworkInterface.GetAllNetworkInterfaces();

                //  search the interface based on Id
                Guid adapterGuid;
                foreach (NetworkInterface adapter in adapterList)
                {
                    Guid.TryParse(adapter.Id, out adapterGuid);
                    if (adapterId == adapterGuid)
                    {
                        retAdapter = adapter;   //  got the interface.
                        break;
                    }
                }

                if (retAdapter == null)
                {
                    Thread.Sleep(200);
                    currentWaitCount++;
                    continue;
                }

                // An adapter that is found but not Up ends the search at once with null; it is not
                // polled again.
                if (retAdapter.OperationalStatus != OperationalStatus.Up)
                {
                    retAdapter = null;
                    break;  //  we should treat this as an error and return null, because we want one with its status in up
                }
                else if (retAdapter.NetworkInterfaceType != NetworkInterfaceType.Ppp)   //  do not check this for a P2P [VPN Adapters]
                {
                    // The IPv4 address the adapter reports must equal the first address WMI
                    // reports. Until they agree, polling continues within the same limit.
                    string retAdapterIpv4 = GetIpV4AddressFromInterface(retAdapter);
                    GetAdapterAddressFromWMI(retAdapter.Id, out string ipv4Wmi);

                    if (retAdapterIpv4 != ipv4Wmi)
                    {
                        retAdapter = null;
                        Thread.Sleep(200);
                        currentWaitCount++;
                        continue;
                    }
                }
            }

            // Null when the adapter was not found in time, was not Up, or never agreed with WMI.
            return retAdapter;
        }

        /// <summary>
        /// function to get the network adapter details from WMI to confirm if the identified adapter is really fine
        /// and is ready as expected.
        /// </summary>
        /// <param name="adapterId">specifies the network adapter id which we have to use to search through wmi results [whose interface is expected to use for dhcp transactions]</param>
        /// <param name="ipv4Address">returns the first address associated with the network interface, or null if none was found</param>
        private static void GetAdapterAddressFromWMI(string adapterId, out string ipv4Address)
        {
            ipv4Address = null;

            try
            {
                // Backslashes and single quotes are escaped so that the id stays inside the quoted
                // WQL string literal.
                string escapedAdapterId = (adapterId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using var networkConfigs = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + escapedAdapterId + "'");
                using var results = networkConfigs.Get();

                foreach (var adapter in results)
                {
                    // Reads the first entry of IPAddress; a row without addresses leaves the
                    // result unchanged. Each row is disposed after it is read.
                    if (adapter["IPAddress"] != null)
                    {
                        string[] ipArray = (string[])adapter["IPAddress"];
                        ipv4Address = ipArray[0];
                    }
                    adapter.Dispose();
                }
            }

            catch (ManagementException)
            {
                // WMI errors propagate to the caller of GetInterfaceById.
                throw;
            }
        }

        /// <summary>
        /// convert a strig of deviceName consisting of guid into a GUID structure
        /// </summary>
        /// <param name="deviceName">specifies the string with guid inside the string that would contain string like this : 
        ///                          "{840A3AE9-0D98-41BA-A2CC-D1920CB806A6}.DEVICE_GUID.840A3AE9-0D98-41BA-A2CC-D1920CB806A6}"</param>
        /// <param name="deviceId">contains the Guid of the networkInterface if succeeded</param>
        /// <returns></returns>
        internal static bool GetGuidFromDeviceName(string deviceName, out Guid deviceId)
        {
            bool success = false;
            deviceId = Guid.Empty; //  default id.

            try
            {
                if (!string.IsNullOrWhiteSpace(deviceName))
                {
                    // "{A}.DEVICE_GUID.B}" splits on braces into "", "A", ".DEVICE_GUID.B" and "",
                    // so index 1 holds the text between the first pair of braces. Such names must
                    // therefore contain "{".
                    if (deviceName.Contains("DEVICE"))
                    {
                        //  this will have the device id of the current network interface.
                        string[] tmpArr = deviceName.Split('{', '}');
                        deviceName = tmpArr[1]; //  2nd entry in the list will have the guid of the network interface.
                    }

                    // Without "DEVICE" the whole string must parse as a GUID. Null or
                    // whitespace-only input returns false.
                    success = Guid.TryParse(deviceName, out deviceId);
                }

                return success;
            }
            catch (Exception)
            {
                throw;
            }

        }

        #endregion


    }
}
