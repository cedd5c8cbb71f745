using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Management;
using System.IO;
using System.ServiceProcess;
using CpcpUtilities;
using CpcpAPI;
using NETWORKLIST;
using NetFwTypeLib;

namespace CpcpServiceLibrary
{
    /// <summary>
    /// Host-side entry point. The constructor checks that the native library version matches and
    /// sets up the event log and the port. Initialize starts the service and network monitoring,
    /// and GetServiceConfiguration supplies the WCF endpoint.
    /// </summary>
    public class CpcpDevice
    {
        /// <summary>
        /// Stays null until the first constructor gets past the version check; WriteLogEntry does
        /// nothing while it is null.
        /// </summary>
        internal static EventLog CpcpLog = null;
        internal static readonly string cpcpLogName = "CpcpEventLog";
        internal static readonly string cpcpServiceLogSource = "CpcpSvc";
        internal static readonly string cpcpApiLogSource = "CpcpApi";

        /// <summary>
        /// Started together with the log, so log timestamps count from that point.
        /// </summary>
        private static Stopwatch eventlogStopwatch;
        // No Initialize before
        private static bool _initDone = false;

        /// <summary>
        /// Becomes true only at the end of a successful Initialize and is never reset.
        /// </summary>
        internal static bool InitializationDone
        {
            get { return _initDone; }
        }

        // Changed by updatePort function
        private Uri wcfAddress = new Uri(@"net.tcp://localhost/CpcpService");
        /// <summary>
        /// Tuned in GetServiceConfiguration; the same object is handed out on every call.
        /// </summary>
        private NetTcpBinding wcfBinding = new NetTcpBinding();
        Type wcfContract = typeof(ICpcpService_Version_1_0_0);

        private NetworkMonitor networkMonitor;  // network monitor instance
        private CpcpService cpcpSvc;            // service instance
        private string iniFile;                 // settings file holding the port numbers

        #region Data structures
        //
        // Internal data structures
        //

        // Channel state is 6-valued but currently ADAPTER_DISABLED is the same as ADAPTER_REMOVED 
        enum ChannelState
        {
            ADAPTER_ENABLED = 0, // Adapter was enabled
            ADAPTER_DISABLED,    // Adapter was disabled
            ADAPTER_ADDED,       // Adapter was added
            ADAPTER_REMOVED,     // Adapter was removed
            IP_ADDRESS_CHANGED,  // IP address change
            NO_CHANGE            // There is already a channel in the shadow list
        }

        // Record representing an adapter change
        struct AdapterChangeRecord
        {
            internal string instanceName;       // NetworkInterface instance name
            internal string deviceName;         // NetworkInterface instance ID (OSIdentifier)
            internal string newIpAddress;       // New IP address [Only if state == IP_ADDRESS_CHANGED]
            internal int newIpV4SubnetPrefix;  // New IP v4 subnet prefix
            internal ChannelState newState;     // New ChannelState
        }

        // Shadow list of channels used in CCM (Cpcp.DeviceCommChannel + state)
        class ChannelTracker : DeviceCommChannel
        {
            // mark as internal so that channel state changes can be tracked
            internal ChannelState NwMChannelState;

            /// <summary>
            /// Builds a new tracker from channel; the tracker is a separate object from channel.
            /// </summary>
            internal ChannelTracker(DeviceCommChannel channel) :
                base(channel)
            {
                // no other code 
            }

            internal ChannelTracker(NetworkInterface adapter) :
                base(adapter)
            {
                // no other code
            }
        }

        /// <summary>
        /// A static list shared by all CpcpDevice instances and locked on itself. The
        /// FindShadowChannel overloads take no lock, so callers must hold it.
        /// </summary>
        class CcmShadowList
        {
            // List of communications channels currently added to CCM
            static List<ChannelTracker> ccmShadowList = new List<ChannelTracker>();

            /*
             * Look for the shadow channel with the specified OS device id.
             * 
             * Parameters:
             *  deviceId:   OS identifier of the channel
             * 
             * Returns:
             * null     Not found
             * else     The shadow channel
             * 
             */
            public static ChannelTracker GetShadowChannel(Guid deviceId)
            {
                // The returned tracker is the list's own object, so changes made through it show
                // in the list even before UpdateShadowChannel is called.
                ChannelTracker channel = null;
                lock (ccmShadowList)
                {
                    int index = FindShadowChannel(deviceId);
                    if (index >= 0)
                    {
                        channel = ccmShadowList[index];
                    }
                }
                return channel;
            }

            /*
             * Look for matching channel with the same device handle as the specified 
             * channel.
             * 
             * Parameters:
             *  channel:    Device communication channel
             * 
             * Returns:
             * -1       Not found
             * >= 0     Index into CCM channel list of device communciation channel
             * 
             */
            internal static int FindShadowChannel(ChannelTracker channel)
            {
                // Only the first entry with the same OSIdentifier is found. AddShadowChannel does
                // not check for duplicates, so a second entry for one adapter is never reached by
                // lookups.
                int index =
                    ccmShadowList.FindIndex(
                        entry => entry.OSIdentifier == channel.OSIdentifier);

                return index;

            }

            /*
             * Look for matching channel with the same device handle as the specified device.
             * 
             * Parameters:
             *  deviceId: Device ID
             * 
             * Returns:
             * -1       Not found
             * >= 0     Index into CCM channel list of device communciation channel
             * 
             */
            internal static int FindShadowChannel(Guid deviceId)
            {
                int index =
                    ccmShadowList.FindIndex(
                        entry => entry.OSIdentifier == deviceId);

                return index;

            }

            /*
            * Add specified communcation channel to ccmChannelList
            * 
            * Parameters:
            *  Channel - The channel to be added to list
            * 
            * Returns:
            *  Void
            * 
            * Comments:
            *  Will lock this section to prevent concurrent access.
            * 
            */
            internal static void AddShadowChannel(ChannelTracker channel)
            {
                lock (ccmShadowList)
                {
                    // Add to list of channels added to CCM
                    ccmShadowList.Add(channel);
                }
            }

            /*
            * Remove specified communcation channel from ccmChannelList
            * 
            * Parameters:
            *  Channel - The channel to be removed from list
            * 
            * Returns:
            *  Void
            * 
            * Comments:
            *  Will lock this section to prevent concurrent access.
            * 
            */
            internal static void RemoveShadowChannel(ChannelTracker channel)
            {
                int index;

                lock (ccmShadowList)
                {
                    index = FindShadowChannel(channel);
                    if (index >= 0)
                    {
                        // Removes only the first match by OSIdentifier.
                        ccmShadowList.RemoveAt(index);
                    }
                }
            }

            /*
            * Update specified communcation channel in the ccmChannelList
            * 
            * Parameters:
            *  Channel - The channel to be updated in the list
            * 
            * Returns:
            *  Void
            * 
            * Comments:
            *  Will lock this section to prevent concurrent access.
            * 
            */
            internal static void UpdateShadowChannel(ChannelTracker channel)
            {
                int index;

                lock (ccmShadowList)
                {
                    index = FindShadowChannel(channel);
                    if (index >= 0)
                    {
                        // Usually stores back the same object that GetShadowChannel returned;
                        // nothing happens if the adapter has no entry.
                        ccmShadowList[index] = channel;
                    }
                }
            }
        }  // end of class CcmShadowList

        #endregion

        /*
         * CpcpDevice constructor
         * 
         * Parameters:
         *  None -- No params
         * 
         * Returns:
         *  Void
         * 
         */
        public CpcpDevice()
        {
            try
            {
                IntPtr constantsBlock, versionNumber;

                //Check to make sure CpcpLib.dll version match with CpcpDevice.dll
                CpcpUtilities.NativeMethods.CamGetCpcpConstantsCs(out constantsBlock, out versionNumber);
                // The native library returns its version as an ANSI string, which must equal
                // CpcpVersion.versionNumber exactly.
                string CpcpLibVersion = Marshal.PtrToStringAnsi(versionNumber);
                if (CpcpLibVersion != CpcpVersion.versionNumber)
                {
                    // If this is the first instance, the log is not set up yet, so the catch below
                    // writes nothing for this failure.
                    throw new CpcpDeviceException("Internal software version mismatch. CpcpService.dll v" + CpcpVersion.versionNumber + "  CpcpLib.dll v" + CpcpLibVersion);
                }

                // Setup Event Log
                if (!EventLog.SourceExists(cpcpServiceLogSource))
                {
                    // Both sources are created together, and only if the service source is
                    // missing. Creating a source needs administrative rights.
                    EventLog.CreateEventSource(cpcpServiceLogSource, cpcpLogName);
                    EventLog.CreateEventSource(cpcpApiLogSource, cpcpLogName);
                }
                CpcpLog = new EventLog(cpcpLogName);
                CpcpLog.Source = cpcpServiceLogSource;
                eventlogStopwatch = new Stopwatch();
                eventlogStopwatch.Start();

                WriteLogEntry("Calling CpcpService ctor " + CpcpLibVersion);

                // Created before the port is read, so a failure reading the ini file still leaves
                // a working service on the default address.
                cpcpSvc = new CpcpService();

                // read the wcf address from ini file and 
                try
                {
                    // The template is next to the entry assembly. It is copied once into
                    // CommonApplicationData, and later reads and writes go to the copy.
                    string actualPath = Assembly.GetEntryAssembly().Location;
                    string actualDir = Path.GetDirectoryName(actualPath);
                    string iniFileTemplate = Path.Combine(actualDir, "CPCPSetting.ini");

                    string iniFileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    iniFileDir = Path.Combine(Path.Combine(iniFileDir, "ExampleVendor"), "Cpcp");
                    if (!Directory.Exists(iniFileDir))
                    {
                        Directory.CreateDirectory(iniFileDir);
                    }

                    iniFile = Path.Combine(iniFileDir, "CPCPSetting.ini");
                    if (!File.Exists(iniFile))
                    {
                        // overwrite is false, so an existing settings file is never replaced by
                        // the template.
                        File.Copy(iniFileTemplate, iniFile, false);
                    }
                   
                    const string section = "PORT";
                    const string entry = "PORT_NUM";
                    const string dynamicentry = "DYNAMIC_NUM";
                    // A fixed PORT_NUM wins. If it is 0 or missing (GetPrivateProfileInt then
                    // returns the default 0), the last dynamic port written by updatePort is used.
                    int port = GetPrivateProfileInt(section, entry, 0, iniFile);
                    if (port == 0)
                    {
                        port = GetPrivateProfileInt(section, dynamicentry, 0, iniFile);
                    }
                    // Any value outside 1..65535 keeps the default URI, which has no port, so the
                    // net.tcp default port 808 applies.
                    if ( port > 0 && port < 65536)
                    {
                        string address = String.Format(@"net.tcp://localhost:{0}/CpcpService", port);
                        wcfAddress = new Uri(address);
                        WriteLogEntry("CpcpDevice constructor wcfAddress: " + address);
                    }
                }
                catch (Exception e)
                {
                    // Logged and swallowed, so the constructor still succeeds with the default
                    // address.
                    WriteLogEntry("CpcpDevice constructor get wcfAddress failed. " + e.Message);
                }
            }
            catch (Exception e)
            {
                WriteLogEntry("CpcpDevice constructor exception: " + e.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns nDefault when the section or key is missing.
        /// </summary>
        [DllImport("kernel32")]  // Not from CpcpLib
        private static extern int GetPrivateProfileInt(
           string szAppName,
           string szKeyName,
           int nDefault,
           string szFileName
        );
        [DllImport("kernel32")]  // Not from CpcpLib
        private static extern int WritePrivateProfileString(
           string szAppName,
           string szKeyName,
           string szValue,
           string szFileName
        );

        /// <summary>
        /// Returns FIXED_PORT without changing the address when PORT_NUM is set. Otherwise it moves
        /// DYNAMIC_NUM up by one and uses that port. With DYNAMIC_NUM missing, 50885 becomes 50886,
        /// which is written and used; the next call gives 50887.
        /// </summary>
        public PortState updatePort()
        {
            // This value is also what is returned when reading the ini file throws.
            PortState state = PortState.FIXED_PORT;
            try
            {
                const string section = "PORT";
                const string entry = "PORT_NUM";
                const string dynamicentry = "DYNAMIC_NUM";

                int port = GetPrivateProfileInt(section, entry, 0, iniFile);
                if (port > 0 && port < 65536)
                {
                    state = PortState.FIXED_PORT;
                }
                else
                {
                    port = GetPrivateProfileInt(section, dynamicentry, 0, iniFile);

                    if (port == 0)
                        port = 50885;
                    // The upper bound is 65535 rather than 65536, so the incremented port stays at
                    // or below 65535; a stored 65535 gives DYNAMIC_FAILED.
                    if (port > 0 && port < 65535)
                    {
                        port++;
                        // Written before the address changes, so each call uses up a number, and
                        // the next constructor starts from the last port handed out.
                        WritePrivateProfileString(section, dynamicentry, port.ToString(), iniFile);
                        string address = String.Format(@"net.tcp://localhost:{0}/CpcpService", port);  
                        wcfAddress = new Uri(address);
                        state = PortState.DYNAMIC_SUC;
                        WriteLogEntry("CpcpDevice updatePort wcfAddress: " + address);
                    }
                    else
                    {
                        state = PortState.DYNAMIC_FAILED;
                    }
                }
            }
            catch (Exception e)
            {
                WriteLogEntry("CpcpDevice updatePort get wcfAddress failed. " + e.Message);
            }
            return state;
        }


        /*
         * Initialize
         * 
         * AllowedChannels - Channel range to advertise to the CPCP message broker
         *                   This parameter allows the device setter to limit communication
         *                   to a specific CPCP channel type or to an individual communication channel.
         *                   If specific_channel type is used then channel_spec must specify the IP addr of the channel.
         *                   The port specified in AllowedChannels is the single port used by the device to
         *                   listen and advertise messages over all channels.
         * 
         * Callbacks - List of callbacks from the device to the CPCP service 
         *             that advertises which CPCP Message types the device can accept
         *
         * CpcpDeviceTypes - Device types passed on to the CPCP service
         * 
         * DeviceHandle - Optional UUID string identifying the device
         * 
         * LoggingConfiguration - Service logging settings
         * 
         * Throws: CpcpDeviceException if a parameter is invalid or the initialization fails.
         */

        /// <summary>
        /// Initialize a CPCP device
        /// </summary>
        /// <param name="allowedChannels">Channel Range to advertise to the CPCP Message Broker</param>
        /// <param name="callbacks">Callbacks to the device for each message type the device supports</param>
        public void Initialize(ChannelRange allowedChannels, DeviceCallbacks callbacks, string cpcpDeviceTypes, string deviceHandle, LoggingConfiguration loggingConfiguration)
        {
            try
            {
                // Check parameters and generate error if they are invalid
                //
                if (!string.IsNullOrEmpty(deviceHandle) && !ApiChecks.IsGuid(deviceHandle))
                {
                    throw new CpcpDeviceException("deviceHandle is not a proper UUID string");
                }

                svcLoggingInfo svcLoggingConfig = new svcLoggingInfo();
                // Without a log path, svcLoggingConfig keeps its own absolutePath.
                if (!string.IsNullOrEmpty(loggingConfiguration.logFilePathName))
                {
                    svcLoggingConfig.absolutePath = loggingConfiguration.logFilePathName;
                }
                svcLoggingConfig.enable = loggingConfiguration.loggingEnabled;

               
                // Set up the firewall rules
                try
                {
                    bool firewallOpen = false;

                    // if firewall is disabled, this method will throw an exception
                    var firewallService = new ServiceController("MpsSvc");

                    // Status throws when the firewall service cannot be queried. The catch below
                    // logs that, and Initialize goes on without rules.
                    if (firewallService.Status == ServiceControllerStatus.Running)
                    {
                        firewallOpen = AddFirewallRules();
                    }

                    // if this is unsuccessful, then we start a task to wait for the firewall to restart 
                    if (!firewallOpen)
                    {
                        // Runs in the background and retries until the rules are in place.
                        // WaitForStatus has no timeout, so the task waits as long as the firewall
                        // stays stopped.
                        Task.Factory.StartNew(() => {
                            bool rulesAdded = false;
                            while (!rulesAdded)
                            {
                                // this method will hang, thus we start it in its task
                                firewallService.WaitForStatus(ServiceControllerStatus.Running);

                                rulesAdded = AddFirewallRules();
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    CpcpDevice.WriteLogEntry("Error in adding rules to the Windows firewall: " + e.Message);
                }

                // Check to what the allowedChannels says
                if (allowedChannels.channelType == CommChannelSelectionType.ANY_CHANNEL)
                {
                    throw new CpcpDeviceException("allowedChannels channel type of ANY_CHANNEL is not allowed");
                }

                // Validate channel types
                if (!CommChannelUtilities.IsChannelSelectionTypeValid(allowedChannels.channelType))
                {
                    throw new CpcpDeviceException("Channel type not available");
                }

                // Further validation of input
                if (!CommChannelUtilities.IsIpAddressNullEmptyZero(allowedChannels.ipAddress) &&
                    !CommChannelUtilities.IsValidIpAddress(allowedChannels.ipAddress))
                {
                    throw new CpcpDeviceException("Invalid IP Address string in allowedChannels");
                }

                // Validate port number
                if (!CommChannelUtilities.IsValidPortNumber(allowedChannels.port))
                {
                    throw new CpcpDeviceException("Invalid port number in allowedChannels");
                }

                /* initialize the service and update the configuration file --
                 * doesn't account for missteps like initialize already called earlier
                 */
                cpcpSvc.Initialize(callbacks, cpcpDeviceTypes, svcLoggingConfig, deviceHandle);

                // Start the network monitor
                networkMonitor = new NetworkMonitor(allowedChannels);

                // Get list of channels that match the specified criteria
                //
                List<NetworkInterface> channels = CommChannelUtilities.GetChannelList(
                    allowedChannels.channelType, allowedChannels.ipAddress);

                if (channels.Count > 0)
                {

                    foreach (NetworkInterface adapter in channels)
                    {
                        DeviceCommChannel channel = new DeviceCommChannel(adapter);

                        // add the channel to the CCM list of channels known to the application
                        if (adapter.OperationalStatus == OperationalStatus.Up)
                        {
                            NetworkMonitor.AddChannelToCcm(ref channel, true);
                        }
                        else
                        {
                            NetworkMonitor.AddChannelToCcm(ref channel, false);
                        }
                     }
                 }

                _initDone = true;
            }
            catch (CpcpDeviceException ce)
            {
                // Log the exception that have not been caused by interop failure
                CpcpDevice.WriteLogEntry("CpcpDevice.Initialize() caught CpcpDeviceException: " + ce.Message);
                throw;
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.Initialize() caught OS exception: " + e.Message);

                // Throw a generic exception to prevent library detail leaking to client
                throw new CpcpDeviceException("CpcpDevice.Initialize, OS exception", e);
            }
        }

        /// <summary>
        /// Returns false, without touching CCM, when the channel does not match the OS interface
        /// with the same id. Every exception, including CpcpDeviceException, is wrapped.
        /// </summary>
        public bool AddCommChannel(ref DeviceCommChannel channel)
        {
            bool added = false;

            try
            {
                // Check validity of the specified channel
                added = AddChannelToNetworkMonitor(ref channel);

                return added;
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.AddCommChannel() caught OS exception: " + e.Message);

                // Throw a generic exception to prevent library detail leaking to client
                throw new CpcpDeviceException("CpcpDevice.AddCommChannel, OS exception", e);
            }
        }

        /*
         * AddCommChannel can be used to add comm channels in scenarios where a CPCP device is not interested in all 
         * available comm channels to CCM.
         * 
         * Parameters:
         * 
         * adapter - OS network interface to add
         * channel - receives the channel created for the adapter, with its CCM identifier and state filled in
         * 
         * Returns true when CCM accepted the channel, otherwise false.
         * 
         */
        public bool AddCommChannel(NetworkInterface adapter, out DeviceCommChannel channel)
        {
            bool added = false;

            // Check to see if the specified CPCP channel type is valid
            try
            {
                channel = new DeviceCommChannel(adapter);

                // add the channel to the CCM list of channels known to the application
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    added = NetworkMonitor.AddChannelToCcm(ref channel, true);
                }
                else
                {
                    added = NetworkMonitor.AddChannelToCcm(ref channel, false);
                }

                return added;
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.AddCommChannel() caught OS exception: " + e.Message);

                // Throw a generic exception to prevent library detail leaking to client
                throw new CpcpDeviceException("CpcpDevice.AddCommChannel, OS exception", e);
            }
        }


        /*
         * GetCommChannel can be used when the calling application wants to obtain the list of channels available on the device.
         * The method will query the states of all channels to fill out the channel structs.
         * 
         * Parameters:
         * 
         * channelType - channel selection type to query
         * 
         * Returns the channels known to CCM; throws CpcpDeviceException when the query fails.
         * 
         */
        public DeviceCommChannel[] GetCommChannels(CommChannelSelectionType channelType)
        {
            CpcpError err = CpcpError.CPCP_SUCCESS;

            IntPtr commChannelList;
            int numChannelsInList;

            DeviceCommChannel[] retChannels = null;

            // Check to see if the specified CPCP channel type is valid
            try
            {
                // The handle from the service is passed with the query.
                string handle = cpcpSvc.svcGetDeviceHandle();

                err = NativeMethods.CamGetCommChannelsCs(handle, channelType, false, out commChannelList,
                    out numChannelsInList);
                if (err == CpcpError.CPCP_SUCCESS)
                {
                    // associated an array of channels with the returned pointer
                    if (commChannelList != IntPtr.Zero)
                    {
                        // The native list holds numChannelsInList records side by side; the
                        // pointer moves by one record size per step.
                        retChannels = new DeviceCommChannel[numChannelsInList];

                        NativeMethods.Cpcp_CommChannelDescription_t commChannel =
                            new NativeMethods.Cpcp_CommChannelDescription_t();
                        IntPtr currentRec = commChannelList;
                        for (int i = 0; i < numChannelsInList; i++)
                        {
                            commChannel = (NativeMethods.Cpcp_CommChannelDescription_t)
                                Marshal.PtrToStructure(currentRec,
                                typeof(NativeMethods.Cpcp_CommChannelDescription_t));

                            retChannels[i] = new DeviceCommChannel();
                            retChannels[i].ChannelType = commChannel.type;
                            retChannels[i].CcmIdentifier = commChannel.identifier;

                            //
                            // Fill in invariant information about the channel
                            //
                            Guid nativeId = Guid.Empty;
                            // When the native name is not a GUID, OSIdentifier keeps its default.
                            bool success = Guid.TryParse(commChannel.name, out nativeId);
                            if (success)
                            {
                                retChannels[i].OSIdentifier = nativeId;
                            }
                            // The display name stays empty unless the channel is active and its
                            // interface is found.
                            retChannels[i].OSDisplayName = "";

                            // if the adapter is up, then we look for it in the NetworkInterface list.
                            //   If we find it, we can fill in some more data: OSDisplayName.
                            if (commChannel.state == CommChannelState.COMM_CHANNEL_ACTIVE)
                            {
                                Guid ifaceGuid;
                                bool validGuid = CommChannelUtilities.GetGuidFromDeviceName(commChannel.name,
                                    out ifaceGuid);
                                if (validGuid)
                                {
                                    NetworkInterface iFace = CommChannelUtilities.GetInterfaceById(ifaceGuid);
                                    if (iFace != null)
                                    {
                                        retChannels[i].OSDisplayName = iFace.Name;
                                    }
                                }
                            }

                            // Fill out mutable state information about the channels
                            retChannels[i].CcmChannelState = commChannel.state;
                            retChannels[i].IPAddressV4 = commChannel.configuration.ipV4addr;
                            retChannels[i].IPAddressV6 = commChannel.configuration.ipV6addr;
                            // The cast keeps the low 16 bits, so 65536 would become 0.
                            retChannels[i].Port = (ushort)commChannel.configuration.port;
                            retChannels[i].Ssid = commChannel.configuration.ssid;
                            retChannels[i].DomainName = commChannel.configuration.domainName;

                            // move pointer to next record in array.
                            int recordSize = Marshal.SizeOf(commChannel);
                            currentRec = currentRec + recordSize;
                        }
                        // Freed only after every record has been copied out; PtrToStructure gives
                        // managed copies of the string fields.
                        NativeMethods.CamFreeCommChannelListCs(commChannelList, numChannelsInList);
                    }
                    else
                    {
                        retChannels = new DeviceCommChannel[0];
                    }
                }
                else
                {
                    // Caught by the catch below, so callers get the generic message with this
                    // error name in the inner exception.
                    throw new CpcpDeviceException(err.ToString());
                }
                return retChannels;
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.GetCommChannels() caught OS exception: " + e.Message);

                // Throw a generic exception to prevent library detail leaking to client
                throw new CpcpDeviceException("CpcpDevice.GetCommChannels , OS exception", e);
            }
        }

        // We need to set send timeout so that broadcast messages don't fail
        TimeSpan bindingSendTimeout = new TimeSpan(0, 10, 0);
        // To avoid max message size errors on the proxy object from the system.runtime.remoting namespace. Next few lines are for this purpose.
        Int64 bindingMaxBufferPoolSize = 1048576;
        /// <summary>
        /// 1048576 is 1024 × 1024 bytes (1 MiB). Under NetTcpBinding's default buffered transfer,
        /// MaxBufferSize must equal MaxReceivedMessageSize, so keep the two the same.
        /// </summary>
        int bindingMaxBufferSize = 1048576;
        Int64 bindingMaxReceivedMessageSize = 1048576;

        //to avoid max message size errors on the proxy object from the system.runtime.remoting namespace. Below code is needed for this purpose.
        int readerQuotasMaxDepth = 1048576;
        int readerQuotasMaxStringContentLength = 1048576;
        int readerQuotasMaxArrayLength = 1048576;
        int readerQuotasMaxBytesPerRead = 1048576;
        int readerQuotasMaxNameTableCharCount = 1048576;

        /// <summary>
        /// Applied to the shared binding on every call. The address reflects the latest updatePort,
        /// so call this again after updatePort.
        /// </summary>
        public CpcpServiceConfiguration GetServiceConfiguration()
        {
            wcfBinding.SendTimeout = bindingSendTimeout;
            wcfBinding.MaxBufferPoolSize = bindingMaxBufferPoolSize;
            wcfBinding.MaxBufferSize = bindingMaxBufferSize;
            wcfBinding.MaxReceivedMessageSize = bindingMaxReceivedMessageSize; // To avoid max message size errors on the proxy object from the system.runtime.remoting namespace. Next few lines are for this purpose.
            // A new quotas object replaces the defaults; for example, MaxDepth goes from 32 to
            // 1048576.
            wcfBinding.ReaderQuotas = new XmlDictionaryReaderQuotas();
            wcfBinding.ReaderQuotas.MaxDepth = readerQuotasMaxDepth;
            wcfBinding.ReaderQuotas.MaxStringContentLength = readerQuotasMaxStringContentLength;
            wcfBinding.ReaderQuotas.MaxArrayLength = readerQuotasMaxArrayLength;
            wcfBinding.ReaderQuotas.MaxBytesPerRead = readerQuotasMaxBytesPerRead;
            wcfBinding.ReaderQuotas.MaxNameTableCharCount = readerQuotasMaxNameTableCharCount;

            return new CpcpServiceConfiguration
            {
                serviceInstance = cpcpSvc,
                endpointAddress = wcfAddress,
                endpointBinding = wcfBinding,
                endpointContract = wcfContract
            };
        }
        
        /*
         * InformCommChannelChange
         * 
         * channel - channel on which state transition was triggered
         * stateTransition - the state event that was detected that is to be reported
         *   to the CCM
         */        
        public void InformCommChannelChange(DeviceCommChannel channel, CommStateEvent stateTransition)
        {
            // Throws a wrapped NullReferenceException before Initialize has created the monitor. A
            // CcmError result is not returned; it is only logged.
            try
            {
                // Check validity of the specified channel
                networkMonitor.InformCommChannelChange(channel, stateTransition);
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.InformCommChannelChange() caught OS exception: " + e.Message);

                // Throw a generic exception to prevent library detail leaking to client
                throw new CpcpDeviceException("CpcpDevice.InformCommChannelChange, OS exception", e);
            }

        }

        public void InitiateShutdown()
        {
            try
            {
                // The monitor exists only after Initialize; the service shutdown runs either way.
                // Failures are logged, never thrown.
                networkMonitor?.Shutdown();
                cpcpSvc.svcInitiateShutdown();
            }
            catch (Exception e)
            {
                // Log the exception
                CpcpDevice.WriteLogEntry("CpcpDevice.InitiateShutdown() caught OS exception: " + e.Message);
            }
        }

        /*
         * WriteLogEntry
         * 
         * Writes a message to the CPCP event log, prefixed with the elapsed time since the
         * log was set up.  Does nothing before the log exists.
         */
        public static void WriteLogEntry(string msgText)
        {
            if (CpcpLog != null && msgText != null)
            {
                // The value is in milliseconds since the constructor started the stopwatch. A null
                // message is dropped by the check above.
                long elapsed = eventlogStopwatch.ElapsedMilliseconds;
                CpcpLog.WriteEntry("Timestamp: " + elapsed + " ticks\n" + msgText);
            }
        }

        /*
         * AddChannelToNetworkMonitor
         * 
         * Checks that the specified channel matches the OS interface with the same identifier
         * and, if so, adds it to CCM.
         * 
         * Returns:
         *  true - Channel added to CCM list
         *  false - Channel not added
         */
        private bool AddChannelToNetworkMonitor(ref DeviceCommChannel channel)
        {
            bool added = false;
            bool enableIt = false;

            try
            {
                // A channel without an OS id is neither checked nor added.
                if (channel.OSIdentifier != Guid.Empty)
                {
                    NetworkInterface iFace = CommChannelUtilities.GetInterfaceById(channel.OSIdentifier);
                    // When no OS interface has this id, the checks are skipped and the channel is
                    // still sent to CCM, without its IPv4 address.
                    if (iFace != null)
                    {
                        CommChannelType type = CommChannelUtilities.GetChannelTypeFromInterface(iFace);
                        if (channel.ChannelType != type)
                        {
                            return false;
                        }

                        string ifaceIpV4 = CommChannelUtilities.GetIpV4AddressFromInterface(iFace);
                        string channelIpV4 = channel.IPAddressV4;
                        // For the address, IPv6, SSID and domain fields, an empty value in channel
                        // means any value; a set value must equal the interface's.
                        if (!string.IsNullOrEmpty(channelIpV4) && channelIpV4 != ifaceIpV4)
                        {
                            return false;
                        }

                        int ifacePrefix = CommChannelUtilities.GetIpV4SubnetPrefixFromInterface(iFace);
                        int channelPrefix = channel.IPv4SubnetPrefix;
                        // Unlike the fields above, the prefix is never optional. It must be at
                        // least MinimumSubnetPrefix and equal the interface's; for example, 0 is
                        // always refused.
                        if (channelPrefix < CommChannelUtilities.MinimumSubnetPrefix || channelPrefix != ifacePrefix)
                        {
                            return false;
                        }

                        string ifaceIpV6 = CommChannelUtilities.GetIpV6AddressFromInterface(iFace);
                        string channelIpV6 = channel.IPAddressV6;
                        if (!string.IsNullOrEmpty(channelIpV6) && channelIpV6 != ifaceIpV6)
                        {
                            return false;
                        }

                        string ifaceSsid = CommChannelUtilities.GetSsidFromInterface(iFace);
                        string channelSsid = channel.Ssid;
                        if (!string.IsNullOrEmpty(channelSsid) && channelSsid != ifaceSsid)
                        {
                            return false;
                        }

                        string ifaceDomainName = CommChannelUtilities.GetDomainNameFromInterface(iFace);
                        string channelDomainName = channel.DomainName;
                        if (!string.IsNullOrEmpty(channelDomainName) && channelDomainName != ifaceDomainName)
                        {
                            return false;
                        }

                        // Only an interface that is up is sent with its address.
                        if (iFace.OperationalStatus == OperationalStatus.Up)
                        {
                            enableIt = true;
                        }
                    }

                    added = NetworkMonitor.AddChannelToCcm(ref channel, enableIt);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return added;
        }

        /*
         * AddFirewallRules
         * 
         * Replaces the inbound and outbound Windows firewall rules that allow this process
         * to access the network.
         * 
         * Returns:
         *  true - Rules added
         *  false - The firewall could not be reached
         */
        private bool AddFirewallRules()
        {
            bool success = true;
            string outboundRuleName = "CPCP service outbound";
            string inboundRuleName = "CPCP service inbound";

            try
            {
                // Any COMException in this block, including when the firewall is unavailable,
                // makes the method return false; Initialize then retries once the firewall service
                // runs.
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                // Remove existing rules; Item throws FileNotFoundException when the rule does not exist
                try
                {
                    // Item serves only as an existence probe; Remove runs only if it did not
                    // throw.
                    firewallPolicy.Rules.Item(outboundRuleName);
                    firewallPolicy.Rules.Remove(outboundRuleName);
                }
                catch (FileNotFoundException)
                {
                }
                try
                {
                    firewallPolicy.Rules.Item(inboundRuleName);
                    firewallPolicy.Rules.Remove(inboundRuleName);
                }
                catch (FileNotFoundException)
                {
                }

                // The rules are tied to this executable's path. They are removed and added again
                // on every successful call, so a moved executable is picked up at the next start.
                string applicationPath = Process.GetCurrentProcess().MainModule.FileName;

                INetFwRule outboundRule = (INetFwRule)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FWRule"));
                outboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                outboundRule.Description = "CPCP service outbound access to network.";
                outboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                outboundRule.Enabled = true;
                outboundRule.InterfaceTypes = "All";
                outboundRule.Name = outboundRuleName;
                outboundRule.ApplicationName = applicationPath;

                INetFwRule inboundRule = (INetFwRule)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FWRule"));
                inboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                inboundRule.Description = "CPCP service inbound access to network.";
                inboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                inboundRule.Enabled = true;
                inboundRule.InterfaceTypes = "All";
                inboundRule.Name = inboundRuleName;
                inboundRule.ApplicationName = applicationPath;

                // Outbound is added first. If the inbound Add fails, the outbound rule stays, and
                // the next attempt removes and re-adds both.
                firewallPolicy.Rules.Add(outboundRule);
                firewallPolicy.Rules.Add(inboundRule);
            }
            catch (COMException)
            {
                success = false;
            }
            catch (Exception e)
            {
                // Non-COM failures are rethrown; in Initialize the firewall catch logs them and
                // setup continues.
                WriteLogEntry("OpenFirewall exception: " + e.Message);
                throw;
            }

            return success;
        }

        #region Internal Network Monitor

        /*
         * This class represents the object that will respond to adapter change event handlers
         * and propagate those notifications to CCM as appropriate.
         * 
         */
        private class NetworkMonitor
        {
            // Thread control members
            //
            private BackgroundWorker processChannelChangesBW;

            // State info for this instance
            //
            private ChannelRange allowedChannels;

            // Adapter event monitor class
            AdapterChangeEvents adapterEvents;

            // Normal single queue as long as only one thread reading from it
            private static BlockingCollection<AdapterChangeRecord> channelChanges =
                new BlockingCollection<AdapterChangeRecord>(new ConcurrentQueue<AdapterChangeRecord>(), 100);

            // Constructor
            /*
             * Return Void
             * allowedChannelRange is constant after construct the instance and can be accessed 
             * from all threads
             */
            public NetworkMonitor(ChannelRange allowedChannelRange)
            {
                allowedChannels = allowedChannelRange;

                // Now that we have established the initial list of interfaces we can be 
                //  assigned to, spin off the monitoring processing bits.
                //
                AdapterChangeEvents.AdapterChangeNotificationHandler handler = AdapterChangeEventHandler;
                // The event source snapshots the adapter list when its thread starts and compares
                // each later scan with it.
                adapterEvents = new AdapterChangeEvents(handler);

                // Spin off the processing thread for handling channel changes
                //
                processChannelChangesBW = new BackgroundWorker();
                processChannelChangesBW.WorkerSupportsCancellation = true;
                processChannelChangesBW.WorkerReportsProgress = false;
                processChannelChangesBW.DoWork += new DoWorkEventHandler(ProcessChannelChangeRecords);
                // If ProcessChannelChangeRecords rethrows, the worker ends. There is no
                // RunWorkerCompleted handler, so the event log entry is the only trace, and later
                // changes are not processed.
                processChannelChangesBW.RunWorkerAsync();
            }

            // Stop monitoring
            public void Shutdown()
            {
                // Make sure we stop responding to network change events
                adapterEvents.Shutdown();
            }

            /*
             * AddChannelToCcm
             * 
             * This function can be called either by the application or from the network monitoring
             * class that detects new adapters.  It adds the channel to the CCM list of acceptable
             * channels and to the shadow list, marked ADAPTER_ENABLED when enableIt is set and
             * ADAPTER_ADDED otherwise.
             * 
             * Parameters:
             *  channel - Channel to add to the CCM list
             *  enableIt - Whether the channel is passed to CCM with its IPv4 address
             *  
             * Returns:
             *  true - Channel added to CCM list
             *  false - Channel not added
             *          Possible causes:
             *              * Invalid subnet prefix
             *              * CCM refused to accept channel
             */
            public static bool AddChannelToCcm(ref ChannelTracker channel, bool enableIt)
            {
                // CcmIdentifier and CcmChannelState are set on the same object the caller passed.
                // The inner overload never reassigns channel, so the caller's reference stays
                // unchanged.
                DeviceCommChannel devChan = channel;
                return AddChannelToCcm(ref devChan, enableIt);
            }

            public static bool AddChannelToCcm(ref DeviceCommChannel channel, bool enableIt)
            {
                bool added = false;

                try
                {
                    // Set up the configuration structure; CCM takes the channel information
                    // from it and uses the IPv4 address to decide if the channel should be
                    // immediately made connected
                    NativeMethods.Cpcp_CommChannelConfig_t channelConfig =
                        new NativeMethods.Cpcp_CommChannelConfig_t();
                    // A null IPv4 address keeps CCM from connecting the channel right away.
                    if (!enableIt)
                    {
                        channelConfig.ipV4addr = null;
                    }
                    else
                    {
                        channelConfig.ipV4addr = channel.IPAddressV4;
                    }
                    // A prefix below the minimum is refused before CCM is called, and no shadow
                    // entry is made.
                    if (channel.IPv4SubnetPrefix < CommChannelUtilities.MinimumSubnetPrefix)  // in WCF x3 will always return 0
                    {
                        return false;
                    }
                    channelConfig.ipV4SubnetPrefix = channel.IPv4SubnetPrefix;

                    channelConfig.ipV6addr = channel.IPAddressV6;
                    channelConfig.port = channel.Port;
                    channelConfig.ssid = channel.Ssid;
                    channelConfig.domainName = channel.DomainName;

                    CpcpDevice.WriteLogEntry("Calling CcmAddCommChannelCs()");
                    IntPtr channelDesc;
                    // The OS id goes in as a GUID string, which GetCommChannels turns back into a
                    // Guid with Guid.TryParse.
                    CpcpError retVal = NativeMethods.CcmAddCommChannelCs(
                        (int)channel.ChannelType, channelConfig, channel.OSIdentifier.ToString(),
                        out channelDesc);
                    CpcpDevice.WriteLogEntry("CcmAddCommChannelCs() returned");

                    if (retVal == CpcpError.CPCP_SUCCESS)
                    {
                        // Copied out before the native description is freed; channelDesc must not
                        // be used after the free below.
                        NativeMethods.Cpcp_CommChannelDescription_t commChannel =
                            (NativeMethods.Cpcp_CommChannelDescription_t)
                                Marshal.PtrToStructure(channelDesc,
                                                        typeof(NativeMethods.
                                                        Cpcp_CommChannelDescription_t));

                        // We need to free the structure that was created by
                        // CAM
                        NativeMethods.CcmFreeCommChannelDescriptionCs(channelDesc);

                        // Added channels to CCM, setup the return
                        // parameters correctly
                        channel.CcmIdentifier = commChannel.identifier;
                        channel.CcmChannelState = commChannel.state;

                        //
                        // Add channel to the management list that shadows contents added to CCM.
                        //
                        // Add shadow channel for tracking state of adapter
                        ChannelTracker shadowChannel =
                            new ChannelTracker(channel);

                        // The shadow state follows enableIt: ADAPTER_ADDED channels are skipped by
                        // disable records and connected by a later enable record.
                        if (!enableIt)
                        {
                            shadowChannel.NwMChannelState = ChannelState.ADAPTER_ADDED;
                        }
                        else
                        {
                            shadowChannel.NwMChannelState = ChannelState.ADAPTER_ENABLED;
                        }
                        // No duplicate check is made; see FindShadowChannel.
                        CcmShadowList.AddShadowChannel(shadowChannel);

                        // Always report success here because we only care that ccm was informed.
                        added = true;
                    }
                    else
                    {
                        added = false;
                    }

                    return added;
                }
                catch (Exception e)
                {
                    CpcpDevice.WriteLogEntry("AddChannelToCcm(): Exception -- " + e.Message);
                    throw;
                }
            }

            /*
             * InformCommChannelChange
             * 
             * Inform CCM that a channel on which CCM is listening has changed state.
             * 
             * Parameters:
             * 
             *  channel - Identifies the channel on which the state change was triggered
             *  stateTransition - Identifies the event that occurred triggering CCM to be informed
             */
            public CpcpError InformCommChannelChange(DeviceCommChannel channel, CommStateEvent stateTransition)
            {
                try
                {
                    // Validate params
                    if (channel == null)
                    {
                        // Logged and rethrown below as ArgumentException; the public wrapper wraps
                        // it again.
                        throw new ArgumentException("channel cannot be null");
                    }
              
                    // Check validity of the specified channel
                    NativeMethods.Cpcp_CommChannelConfig_t channelConfig =
                        new NativeMethods.Cpcp_CommChannelConfig_t();
                    // The full current configuration goes with every event, including disconnects.
                    channelConfig.ipV4addr = channel.IPAddressV4;

                    // Check for invalid subnet being fetched from WCF by error
                    // X3-specific fix -- on X3 for some reason, WCF will always return 0 for prefixlength
                    if (channel.IPv4SubnetPrefix < CommChannelUtilities.MinimumSubnetPrefix)
                    {
                        // Returned without calling CCM. The worker treats any non-success as a
                        // skip, so the shadow state stays as it was.
                        return CpcpError.CPCP_BAD_COMM_CHANNEL_STATE;
                    }
                    channelConfig.ipV4SubnetPrefix = channel.IPv4SubnetPrefix;

                    channelConfig.ipV6addr = channel.IPAddressV6;
                    channelConfig.port = channel.Port;
                    channelConfig.ssid = channel.Ssid;
                    channelConfig.domainName = channel.DomainName;

                    // The channel is identified by the CcmIdentifier that CcmAddCommChannelCs
                    // assigned.
                    CpcpError retVal = NativeMethods.CcmInformCommChannelChangeCs(channel.CcmIdentifier, 
                        stateTransition, channelConfig);
                    if (retVal != CpcpError.CPCP_SUCCESS)
                    {
                        CpcpDevice.WriteLogEntry("CcmInformCommChannelChange failed with error " +
                            Utilities.CpcpErrorToString(retVal));
                    }

                    return retVal;
                }
                catch (Exception e)
                {
                    CpcpDevice.WriteLogEntry("InformCommChannelChange(): Exception -- " + e.Message);
                    throw;
                }
            }

            /*
             * AdapterChangeEventHandler
             * 
             * Method provided to AdapterChangeEvents class to invoke when the host declares a network
             * adapter changed its state.  Queues the change record for processing.
             *
             */
            void AdapterChangeEventHandler(AdapterChangeEventArgs args)
            {
                // The queue is bounded at 100 records, so Add blocks the scanning thread while
                // this worker falls behind.
                channelChanges.Add(args.changeRecord);
            }

            /*
             * ProcessChannelChangeRecords
             * 
             * Run in a thread and read the changes to the channels from the channelChanges
             * collection and update CCM and the shadow channel list accordingly.
             * Currently possible for application to remove/add the same channel quickly such
             * that CCM is not adequately informed.
             * 
             * Parameters:
             * void
             * 
             * Returns:
             * void
             * 
             * Comments:
             * 1) Assumes class level variable "channelChanges" holds the changes to
             *     channels that we wish to take action upon
             * 2) X3 subnet prefix always 0 because WCF always return 0, so shadowlist subnet prefix will always be 0
             */
            private void ProcessChannelChangeRecords(object sender, DoWorkEventArgs e)
            {
                try
                {
                    // Nothing calls CompleteAdding on channelChanges, so this loop lives as long
                    // as the worker and blocks in Take when idle.
                    while (!channelChanges.IsCompleted)
                    {
                        //
                        // Get the next channel change req out
                        //
                        AdapterChangeRecord changeRecord;

                        try
                        {
                            changeRecord = channelChanges.Take();
                        }

                        catch (InvalidOperationException)
                        {
                            CpcpDevice.WriteLogEntry("channelChanges.Take() caught invalid operation exception");
                            throw;
                        }

                        //
                        // For all non-windows adapters we will ignore change requests
                        // for channel types we do not know what to do with
                        //
                        Guid ifaceGuid;
                        // deviceName holds NetworkInterface.Id; records whose id is not a GUID are
                        // dropped.
                        bool validGuid = CommChannelUtilities.GetGuidFromDeviceName(
                            changeRecord.deviceName, out ifaceGuid);
                        if (!validGuid)
                        {
                            // Won't be a real OS NetworkInterface ID -- don't do anything
                            continue;
                        }

                        //
                        // Process channel change dependent on the state change for the
                        // appropriate interface.
                        //
                        switch (changeRecord.newState)
                        {
                            // Disabled and removed adapters get the same handling.
                            case ChannelState.ADAPTER_DISABLED:
                            case ChannelState.ADAPTER_REMOVED:

                                // Find the shadow channel entry so we can determine its current state
                                ChannelTracker disableChan =
                                    CcmShadowList.GetShadowChannel(ifaceGuid);
                                if (disableChan == null)
                                {
                                    // Already handled this one
                                    continue;
                                }
                                // Only connected channels are disconnected, so repeated disable
                                // records and channels tracked as ADAPTER_ADDED cause no CCM call.
                                if (disableChan.NwMChannelState != ChannelState.ADAPTER_ENABLED)
                                {
                                    // Already handled this one
                                    continue;
                                }

                                // If currently enabled, then update CCM and the shadow list
                                CpcpError err = InformCommChannelChange(disableChan,
                                    CommStateEvent.INTERFACE_DISCONNECTED);
                                // On failure the entry stays ADAPTER_ENABLED, so a later disable
                                // record tries again.
                                if (err != CpcpError.CPCP_SUCCESS)
                                {
                                    continue;
                                }
                                // A removed adapter keeps its entry as ADAPTER_DISABLED, so if it
                                // comes back with the same id, the ADAPTER_ENABLED branch
                                // reconnects it instead of adding it again.
                                disableChan.NwMChannelState = ChannelState.ADAPTER_DISABLED;
                                CcmShadowList.UpdateShadowChannel(disableChan);
                                break;


                            case ChannelState.IP_ADDRESS_CHANGED:

                                // Find the shadow channel entry so we can update it
                                ChannelTracker changeChan =
                                    CcmShadowList.GetShadowChannel(ifaceGuid);

                                if (changeChan == null)
                                {
                                    break;
                                }

                                // Update ipaddress and netmask
                                changeChan.IPAddressV4 = changeRecord.newIpAddress;
                                changeChan.IPv4SubnetPrefix = changeRecord.newIpV4SubnetPrefix;

                                // Inform CCM of the new ipaddress and netmask, then update the shadowlist
                                CpcpError ret = InformCommChannelChange(changeChan,
                                    CommStateEvent.INTERFACE_CONFIG_CHANGE);
                                if (ret != CpcpError.CPCP_SUCCESS)
                                {
                                    continue;
                                }
                                CcmShadowList.UpdateShadowChannel(changeChan);

                                break;

                            case ChannelState.ADAPTER_ENABLED:
                                // Find the shadow channel entry so we can determine its current state
                                ChannelTracker enableChan =
                                    CcmShadowList.GetShadowChannel(ifaceGuid);
                                // A known adapter is reconnected with fresh addresses whatever its
                                // tracked state, including ADAPTER_ADDED. The subnet prefix is not
                                // refreshed here.
                                if (enableChan != null)
                                {
                                    // Already known -- so, inform CCM
                                    NetworkInterface iFace =
                                        CommChannelUtilities.GetInterfaceById(enableChan.OSIdentifier);

                                    // The interface is gone again
                                    if (iFace == null)
                                    {
                                        break;
                                    }

                                    // Refresh the addresses of the shadow channel
                                    enableChan.IPAddressV4 = CommChannelUtilities.GetIpV4AddressFromInterface(iFace);
                                    enableChan.IPAddressV6 = CommChannelUtilities.GetIpV6AddressFromInterface(iFace);
                                    enableChan.DomainName = CommChannelUtilities.GetDomainNameFromInterface(iFace);
                                    enableChan.Ssid = CommChannelUtilities.GetSsidFromInterface(iFace);
                                    // Inform CCM channel is enabled again
                                    CpcpError setret = InformCommChannelChange(enableChan,
                                        CommStateEvent.INTERFACE_CONNECTED);
                                    if (setret != CpcpError.CPCP_SUCCESS)
                                    {
                                        continue;
                                    }

                                    // Update the shadowlist
                                    enableChan.NwMChannelState = ChannelState.ADAPTER_ENABLED;
                                    CcmShadowList.UpdateShadowChannel(enableChan);
                                    break;
                                }

                                // This channel isn't in the shadow list -- add it to CCM and the shadow list
                                //
                                bool valid = ValidateChannelAddition(changeRecord);
                                if (!valid)
                                {
                                    break;
                                }

                                NetworkInterface newIFace =
                                    CommChannelUtilities.GetInterfaceById(ifaceGuid);
                                // This means the adapter is already removed
                                if (newIFace == null)
                                {
                                    break;

                                }

                                // Add to CCM -- trust that the adapterChangedNotification method is doing
                                // whatever state checks are necessary
                                enableChan = new ChannelTracker(newIFace);
                                // The result is not checked; a refused adapter simply gets no
                                // shadow entry, and a later enable record tries again.
                                AddChannelToCcm(ref enableChan, true);
                                break;

                            case ChannelState.ADAPTER_ADDED:

                                // Find the shadow channel entry so we can determine its current state
                                ChannelTracker addChan =
                                    CcmShadowList.GetShadowChannel(ifaceGuid);

                                // Only unknown adapters are added, and without an address. The
                                // scanner sends ADAPTER_ENABLED right after ADAPTER_ADDED for
                                // adapters that are up, and that record then connects the entry
                                // made here.
                                if (addChan == null)
                                {
                                    //
                                    // Make sure channel adhears to application channel selection criteria.
                                    //
                                    bool addIt = ValidateChannelAddition(changeRecord);
                                    if (addIt)
                                    {
                                        // Confirm we have an NetworkInterface that we have been
                                        // told exists
                                        NetworkInterface iFace =
                                            CommChannelUtilities.GetInterfaceById(ifaceGuid);

                                        if (iFace != null)
                                        {
                                            CommChannelUtilities.GetChannelTypeFromInterface(iFace);
                                            // Add to CCM
                                            addChan = new ChannelTracker(iFace);
                                            AddChannelToCcm(ref addChan, false);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CpcpDevice.WriteLogEntry("ProcessChannelChangeRecords exception: " + ex.Message);
                    throw;
                }
            }

            /*
             * ValidateChannelAddition
             * 
             * This internal function takes a channel that the NetworkMonitoring software has
             * told us about and verifys it adheres to the channels the host wants us to listen on.
             * 
             * Parameters:
             * 
             * changeRecord - Change record of the adapter that wants us to listen on it to see if 
             *             we should add it to the CCM list
             *             
             * Returns:
             * true - Channel should be added to CCM list
             * false - Channel should not be added
             * 
             * Comments:
             * 1) All adapters are assumed to be enabled
             * 2) Does not check for valid but incorrect ipv6
             */
            private bool ValidateChannelAddition(AdapterChangeRecord changeRecord)
            {
                bool retVal = true;

                try
                {
                    Guid ifaceGuid;
                    bool validGuid = CommChannelUtilities.GetGuidFromDeviceName(
                        changeRecord.deviceName, out ifaceGuid);
                    if (!validGuid)
                    {
                        retVal = false;
                    }
                    else
                    {
                        NetworkInterface iFace =
                            CommChannelUtilities.GetInterfaceById(ifaceGuid);
                        // When the interface is not found, the adapter is logged and still
                        // reported valid; callers look up the interface again.
                        if (iFace != null)
                        {
                            // Check if upper controller requested we process this adapter
                            CommChannelType type =
                                CommChannelUtilities.GetChannelTypeFromInterface(iFace);
                            if (!CommChannelUtilities.IsChannelTypeInSelectionType
                                (type, allowedChannels.channelType))
                            {
                                // The channel criteria selected by the device 
                                // does not include this channel type.
                                retVal = false;
                            }
                            else if (!CommChannelUtilities.IsIpAddressNullEmptyZero
                                        (allowedChannels.ipAddress))
                            {
                                string ip = CommChannelUtilities.GetIpV4AddressFromInterface(iFace);
                                if (ip != allowedChannels.ipAddress)
                                {
                                    retVal = false; // not proper channel
                                }
                            }

                        }
                        else
                        {
                            string msg = "ValidateChannelAddition(): No NetworkInterface instance found for device id = "
                                + ifaceGuid.ToString();
                            CpcpDevice.WriteLogEntry(msg);
                        }
                    }

                    return retVal;
                }
                catch (Exception e)
                {
                    CpcpDevice.WriteLogEntry("ValidateChannelAddtion exception: " + e.Message);
                    throw;
                }
            }
        }

        /*
         * AdapterChangeEventArgs
         * 
         * Argument passed as AdapterChangeEvent parameter to inform callback subscribers about
         * an adapter changed state event
         * 
         */
        private class AdapterChangeEventArgs : EventArgs
        {
            private AdapterChangeRecord adapterRecord;

            public AdapterChangeEventArgs(AdapterChangeRecord adapterInfo)
                : base()
            {
                adapterRecord = adapterInfo;
            }

            public AdapterChangeRecord changeRecord
            {
                get { return adapterRecord; }
                set { adapterRecord = value; }
            }
        }

        /*
         * AdapterChangeEvents
         * 
         * This class is responsible for listening to notifications from the host for adapter state changes
         * and invoking a callback with information about those state changes.
         * 
         * Additionally, this class will register with the interface to be indicated when an adapter
         * moves onto or off of a network.
         * 
         */
        private class AdapterChangeEvents : INetworkListManagerEvents,
                                            INetworkConnectionEvents,
                                            INetworkEvents
        {

            // A delegate type for notifying the client
            internal delegate void AdapterChangeNotificationHandler(AdapterChangeEventArgs e);

            // An event that the client can use to detect adapter state changes
            internal event AdapterChangeNotificationHandler AdapterChangedNotification;

            private NetworkListManager nwListManager;

            // Connection points
            private IConnectionPoint nwListManagerCP;
            private IConnectionPoint nwConnectionCP;
            private IConnectionPoint nwCp;

            // Cookies used by the connection points
            private int nwListManagerCookie;
            private int nwConnectionCookie;
            private int nwCookie;

            // Thread control members
            //
            private BackgroundWorker processAdapterChangeBW;

            // Semaphore to track number of events
            private static Semaphore eventCountSemaphore;

            /*
             * AdapterChangeEvents constructor
             * 
             * Returns Void
             * 
             * Create the NetworkListManager instance here and register for event handling.
             * The client provides the notification handler.
             * Sets up a thread to monitor adapters
             * Listens for network and network manager and network connection changes
             * 
             */
            public AdapterChangeEvents(AdapterChangeNotificationHandler notificationHandler)
            {
                // Assignment replaces any earlier subscriber, so only this handler receives
                // records.
                AdapterChangedNotification = notificationHandler;

                // Setup the semaphore to track event counts
                eventCountSemaphore = new Semaphore(0, 1000);

                // Spin off the event processing thread
                processAdapterChangeBW = new BackgroundWorker();
                processAdapterChangeBW.WorkerSupportsCancellation = true;
                processAdapterChangeBW.WorkerReportsProgress = false;
                processAdapterChangeBW.DoWork += new DoWorkEventHandler(ProcessAdapterChange);
                processAdapterChangeBW.RunWorkerAsync();

                // Registered before the NLM setup, so address changes still trigger rescans if
                // that setup fails.
                NetworkChange.NetworkAddressChanged += ipAddressChangedHandler;

                try
                {
                    nwListManager =
                        (NetworkListManager)Activator.CreateInstance(Marshal.GetTypeFromCLSID(
                        new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")));

                    // A failure in any of these skips the ones after it. Their cookies stay 0, and
                    // the Unregister methods then do nothing.
                    RegisterForNetworkManagerEvents();
                    RegisterForNetworkConnectionEvents();
                    RegisterForNetworkEvents();
                }
                catch (Exception ex)
                {
                    // Without the NLM the address change events above still trigger the rescans
                    CpcpDevice.WriteLogEntry("AdapterChangeEvents: Network List Manager not available: " + ex.Message);
                }
            }

            /*
             * ipAddressChangedHandler
             * 
             * Event handler method that handles the generic IP address change notification that can be
             * triggered when an interface is added/removed to/from the interface list maintained
             * by the OS
             * 
             * Parameters:
             * obj - the object provides updates
             * e - Event info passed by the event processor
             * 
             * Returns:
             * void
             * 
             */
            private void ipAddressChangedHandler(object obj, EventArgs e)
            {
                eventCountSemaphore.Release();
            }

            /*
             * RegisterForNetworkManagerEvents
             * 
             * Register to listen for events that pertain to network manager related changes over in the OS
             * 
             */
            public void RegisterForNetworkManagerEvents()
            {
                IConnectionPointContainer cpContainer = ((IConnectionPointContainer)nwListManager);
                Guid cpEventIID = typeof(INetworkListManagerEvents).GUID;

                // To register to receive notifications in the NLM.
                cpContainer.FindConnectionPoint(ref cpEventIID, out nwListManagerCP);
                nwListManagerCP.Advise(this, out nwListManagerCookie);
            }

            /*
             * UnregisterForNetworkManagerEvents
             * 
             * Unregister events from the installed connection point
             * 
             */
            public void UnregisterForNetworkManagerEvents()
            {
                // A cookie of 0 means Advise never succeeded.
                if (nwListManagerCookie != 0)
                {
                    nwListManagerCP.Unadvise(nwListManagerCookie);
                }
            }

            /*
             * RegisterForNetworkConnectionEvents
             * 
             * Register to begin listening so that this class will be informed by
             * the OS when network connection state changes occur
             * 
             * Parameters:
             * void
             * 
             * Returns:
             * void
             * 
             */
            public void RegisterForNetworkConnectionEvents()
            {
                IConnectionPointContainer cpContainer = ((IConnectionPointContainer)nwListManager);
                Guid cpEventIID = typeof(INetworkConnectionEvents).GUID;
                // To register to receive notifications in the NLM.
                cpContainer.FindConnectionPoint(ref cpEventIID, out nwConnectionCP);
                nwConnectionCP.Advise(this, out nwConnectionCookie);
            }

            /*
             * UnregisterForNetworkConnectionEvents
             * 
             * Unregister events from the installed connection point
             * 
             */
            public void UnregisterForNetworkConnectionEvents()
            {
                if (nwConnectionCookie != 0)
                {
                    nwConnectionCP.Unadvise(nwConnectionCookie);
                }
            }

            /*
             * RegisterForNetworkEvents
             * 
             * Listen for changes pertaining to the entities that signal NLM network interfaces, etc.
             * 
             * Parameters:
             * None
             * 
             * Returns:
             * void
             */
            public void RegisterForNetworkEvents()
            {
                IConnectionPointContainer cpContainer = ((IConnectionPointContainer)nwListManager);
                Guid cpEventIID = typeof(INetworkEvents).GUID;
                // To register to receive notifications in the NLM.
                cpContainer.FindConnectionPoint(ref cpEventIID, out nwCp);
                nwCp.Advise(this, out nwCookie);
            }

            /*
             * UnregisterForNetworkEvents
             * 
             * Unregister events from the installed connection point
             * 
             */
            public void UnregisterForNetworkEvents()
            {
                if (nwCookie != 0)
                {
                    nwCp.Unadvise(nwCookie);
                }
            }

            /*
             * ConnectivityChanged
             * 
             * NLM Path -- signals the processing thread to rescan the adapters
             * 
             */
            public void ConnectivityChanged(NLM_CONNECTIVITY newConnectivity)
            {
                // This and the other NLM callbacks ignore their arguments; each one only requests
                // a rescan, and the rescan works out what changed.
                eventCountSemaphore.Release();
            }

            /*
             * NetworkConnectionConnectivityChanged
             * 
             * An adapter state changed OR ipaddr of an interface changed, release semaphore, done in other method
             * Notify that connectivity has changed for a specific network connection.
             * 
             * Parameters 
             *  connectionId -- ID of the reporting connection
             *  newConnectivity -- The new NLM connectivity state
             * 
             * Returns
             *  Void
             *  
             */
            public void NetworkConnectionConnectivityChanged(Guid connectionId, NLM_CONNECTIVITY newConnectivity)
            {
                eventCountSemaphore.Release();
            }

            /*
             * NetworkConnectionPropertyChanged
             * 
             * Notify that properties have been changed for a network connection; for example, the connection is
             * renamed or a property writer calls the SetConnectionProperties method to configure a connection.
             * 
             * Parameters:
             *  connectionId -- ID of the reporting connection
             *  newProperty -- Flags indicating the connection change
             * 
             * Returns
             * Void
             * 
             */
            public void NetworkConnectionPropertyChanged(Guid connectionId, NLM_CONNECTION_PROPERTY_CHANGE newProperty)
            {
                eventCountSemaphore.Release();
            }

            /*
             * NetworkAdded
             * 
             * Notify that a new network has been added to this device.
             * 
             * Parameters:
             * unit networkId
             * 
             * Returns:
             * void
             * 
             */
            public void NetworkAdded(Guid networkId)
            {
                eventCountSemaphore.Release();
            }

            /*
             * NetworkDeleted
             * 
             * Notify that a network has been deleted from this device.
             * 
             * Parameters:
             *  unit networkId
             * 
             * Returns:
             *  void
             * 
             */
            public void NetworkDeleted(Guid networkId)
            {
                eventCountSemaphore.Release();
            }

            /*
             * NetworkConnectivityChanged
             * 
             * Notify that the connectivity of a network has changed
             * 
             * Parameters:
             * 
             *  networkId -- ID of the reporting network
             *  newConnectivity -- the connectivity status of the interface
             * 
             * Returns:
             *  void
             *  
             */
            public void NetworkConnectivityChanged(Guid networkId, NLM_CONNECTIVITY newConnectivity)
            {
                eventCountSemaphore.Release();
            }

            /*
             * NetworkPropertyChanged
             * 
             * Notify that network properties have changed (never seen this triggered)
             * 
             * Parameters:
             *  networkId -- ID of the reporting interface
             *  flags -- current status of network properties that have changed
             * 
             * Returns:
             *  void
             * 
             */
            public void NetworkPropertyChanged(Guid networkId, NLM_NETWORK_PROPERTY_CHANGE Flags)
            {
                eventCountSemaphore.Release();
            }

            /*
             * ProcessAdapterChange
             * 
             * OS signals event to this class, causing it to send callback to client
             * One callback per change event -- enabled or disabled or not yet added only, not included 
             * any virtual network connection state.
             * Another callback for each ipaddress event, ipaddress changed.
             * 
             */
            internal void ProcessAdapterChange(object sender, DoWorkEventArgs e)
            {
                // Local copy of the interface list
                List<NetworkInterface> originalListOfAdapters = new List<NetworkInterface>();
                // Adapters are compared by Id against this snapshot; changes made before the first
                // event show up at the first rescan.
                try
                {
                    NetworkInterface[] adapterList = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface anAdapter in adapterList)
                    {
                        originalListOfAdapters.Add(anAdapter);
                    }

                    while (true)
                    {
                        // Block this thread of execution until an event is received
                        eventCountSemaphore.WaitOne();

                        // Rescan the list of adapters and figure out the following:
                        //  1) What adapters were disabled or enabled
                        //  2) What adapters were added or removed
                        //  3) What adapters experienced an IP adress change
                        NetworkInterface[] newAdapterList = NetworkInterface.GetAllNetworkInterfaces();
                        // updatedListOfAdapters becomes the next baseline. tempListOfAdapters
                        // loses each matched entry, so what is left are new adapters.
                        List<NetworkInterface> updatedListOfAdapters = new List<NetworkInterface>();
                        List<NetworkInterface> tempListOfAdapters = new List<NetworkInterface>();
                        foreach (NetworkInterface anAdapter in newAdapterList)
                        {
                            updatedListOfAdapters.Add(anAdapter);
                            tempListOfAdapters.Add(anAdapter);
                        }

                        // For those that remain bits in the list, the interface was removed so mark it as removed.
                        // Those left in the new list were added.
                        while (originalListOfAdapters.Count > 0)
                        {
                            String name = originalListOfAdapters[0].Id;
                            Boolean found = false;
                            for (int find = 0; find < tempListOfAdapters.Count; find++)
                            {
                                if (tempListOfAdapters[find].Id == name)
                                {
                                    found = true;
                                    NetworkInterface oldIface = originalListOfAdapters[0];
                                    NetworkInterface newIface = tempListOfAdapters[find];

                                    // Check for nwstate...
                                    string oldIpAddress = CommChannelUtilities.GetIpV4AddressFromInterface(oldIface);
                                    string newIpAddress = CommChannelUtilities.GetIpV4AddressFromInterface(newIface);
                                    // Do not change ndis driver to disable in connection manager
                                    if (oldIpAddress != CommChannelUtilities.loopbackIpAddress)
                                    {
                                        // Test for Enable or Disable
                                        AdapterChangeRecord change = new AdapterChangeRecord();
                                        change.instanceName = newIface.Description;
                                        change.deviceName = newIface.Id;

                                        //Test for newstate 
                                        if (oldIface.OperationalStatus != newIface.OperationalStatus)
                                        {
                                            if (newIface.OperationalStatus == OperationalStatus.Up)
                                            {
                                                change.newState = ChannelState.ADAPTER_ENABLED;
                                                AdapterChangeEventArgs arg = new AdapterChangeEventArgs(change);
                                                // The handler runs on this thread and can block
                                                // while the change queue is full.
                                                AdapterChangedNotification(arg);
                                            }
                                            else
                                            {
                                                change.newState = ChannelState.ADAPTER_DISABLED;
                                                AdapterChangeEventArgs arg = new AdapterChangeEventArgs(change);
                                                AdapterChangedNotification(arg);
                                            }
                                        }

                                        // Test for changed IP Addr
                                        if (oldIpAddress != newIpAddress)
                                        {
                                            change.newState = ChannelState.IP_ADDRESS_CHANGED;
                                            change.newIpAddress = newIpAddress;
                                            change.newIpV4SubnetPrefix =
                                                CommChannelUtilities.GetIpV4SubnetPrefixFromInterface(newIface);

                                            // Notify change has been detected
                                            AdapterChangeEventArgs arg = new AdapterChangeEventArgs(change);
                                            AdapterChangedNotification(arg);
                                        }
                                    }
                                    // Both matched entries are dropped and the search restarts
                                    // from the next old adapter.
                                    originalListOfAdapters.RemoveAt(0);
                                    tempListOfAdapters.RemoveAt(find);
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // Interface removed -- mark removed
                                AdapterChangeEventArgs arg =
                                    new AdapterChangeEventArgs(new AdapterChangeRecord()
                                    {
                                        instanceName = originalListOfAdapters[0].Description,
                                        deviceName = originalListOfAdapters[0].Id,
                                        newState = ChannelState.ADAPTER_REMOVED

                                    });
                                AdapterChangedNotification(arg);
                                originalListOfAdapters.RemoveAt(0);
                            }
                        }

                        // Interface added -- mark added, and enabled if it is up
                        if (tempListOfAdapters.Count > 0)
                        {
                            // ADAPTER_ADDED must come before ADAPTER_ENABLED: the first registers
                            // the adapter without an address, and the second finds that entry and
                            // connects it.
                            for (int next = 0; next < tempListOfAdapters.Count; next++)
                            {
                                AdapterChangeRecord change = new AdapterChangeRecord();
                                change.instanceName = tempListOfAdapters[next].Description;
                                change.deviceName = tempListOfAdapters[next].Id;
                                change.newState = ChannelState.ADAPTER_ADDED;

                                // Notify change has been detected
                                AdapterChangeEventArgs arg = new AdapterChangeEventArgs(change);
                                AdapterChangedNotification(arg);

                                if (tempListOfAdapters[next].OperationalStatus == OperationalStatus.Up)
                                {
                                    change.newState = ChannelState.ADAPTER_ENABLED;
                                    // Notify change has been detected
                                    arg = new AdapterChangeEventArgs(change);
                                    AdapterChangedNotification(arg);
                                }
                            }
                        }


                        // Assign new list to original for the next comparison
                        originalListOfAdapters = updatedListOfAdapters;
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing ends this worker, and no further rescans happen.
                    CpcpDevice.WriteLogEntry("AdapterChangeEvents exception: " + ex.Message);
                    throw;
                }
            }

            /*
             * Shutdown() - Called by CpcpDevice to unregister from the network events and release the network list manager.
             */
            internal void Shutdown()
            {
                // The address handler is removed first so address changes stop requesting rescans;
                // the semaphore and the scanning thread remain.
                NetworkChange.NetworkAddressChanged -= ipAddressChangedHandler;
                UnregisterForNetworkManagerEvents();
                UnregisterForNetworkConnectionEvents();
                UnregisterForNetworkEvents();
                if (nwListManager != null)
                {
                    Marshal.FinalReleaseComObject(nwListManager);
                }
            }

        }   // AdapterChangeEvents class

        #endregion
    }
}
