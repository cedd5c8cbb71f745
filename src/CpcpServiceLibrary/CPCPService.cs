/*
 * Runs a single WCF service object that connects client applications to a native CPCP core through
 * NativeMethods calls. The constructor takes a named semaphore so only one instance runs.
 * Initialize must follow: it registers this device with the core and creates the client list, and
 * both a failed Initialize and svcInitiateShutdown release the semaphore. svcRegisterApplication
 * registers each client with its own native callback delegates and stores its WCF callback channel
 * under the handle the core assigns. Native callbacks carry that handle back; they are matched in
 * the locked shared list and forwarded to that client. Requests marshal strings and buffers to
 * CoTaskMem, call the core, then copy and free the results.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using CpcpAPI;
using CpcpUtilities;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Net.NetworkInformation;

namespace CpcpServiceLibrary
{
    /// <summary>
    /// One service object serves every client (InstanceContextMode.Single), and calls may run on
    /// several threads at once (ConcurrencyMode.Multiple). Calls are not marshalled onto a
    /// synchronization context. This is why the reads and changes of clientContextList's contents
    /// go through a lock on that list.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext=false)]
 
    public class CpcpService : ICpcpService_Version_1_0_0
    {

        // Handle of this device returned by CamInitialize
        private static string m_deviceHandle = null;

        // multicast port to use in discovery call
        private static string m_DiscoveryPort;

        // all applications' callback contexts and app handles
        private struct clientContext
        {
            /// <summary>
            /// Handle the core returned for this client at registration; the native callback
            /// methods route events by matching it in ContextGetInfo.
            /// </summary>
            public String appHandle;
            public ICpcpCallbacks_Version_1_0_0 callbackContext;
            /// <summary>
            /// WCF channel the client registered on; ClientCrashed matches a faulted or closed
            /// sender channel against it by reference to find appHandle.
            /// </summary>
            public IContextChannel channelContext;
            /// <summary>
            /// Copy of the init structure passed to CamInitializeCs for this client. Holding it in
            /// the list entry keeps its callback delegate fields reachable for as long as the entry
            /// stays in clientContextList.
            /// </summary>
            public NativeMethods.Cpcp_Init_t _initParams;
            
            public clientContext(IContextChannel chContext, ICpcpCallbacks_Version_1_0_0 cbContext, string handle, NativeMethods.Cpcp_Init_t initParams)
            {
                channelContext = chContext;
                callbackContext = cbContext;
                appHandle = handle;
                _initParams = initParams;
            }
        };

        // The list of clientContext objects
        private List<clientContext> clientContextList;

        // the cached current version number
        private string m_currentVersionNumber;

        //Initial values given by CamInitialize
        static NativeMethods.Cpcp_Init_t initDeviceParams;


        /// <summary>
        /// Host-supplied callbacks set by Initialize. Only retrieveDeviceMetadataCallback is read,
        /// by RetrieveDeviceMetadataCInterface; a null object or a null callback makes that method
        /// start from empty provided metadata.
        /// </summary>
        private DeviceCallbacks deviceCallbacks;
        /// <summary>
        /// Name reported for this device when neither the OS values nor the host callback supply
        /// one.
        /// </summary>
        private static string defaultDeviceName = "CPCPServiceDefaultDevice";

        // Global semaphore to enforce only one instance of CPCP service running
        private Semaphore mGlobalSemaphore;
        /// <summary>
        /// The Global\ prefix puts the semaphore in the machine-wide kernel namespace, so service
        /// instances in different sessions open the same object.
        /// </summary>
        private const string CPCP_SEMAPHORE_NAME = @"Global\CPCP_SEMAPHORE";

        /// <summary>
        /// Device types string stored by Initialize and reported as this device's types whenever
        /// the core asks for device metadata.
        /// </summary>
        private string m_deviceTypes;



        //
        // METHOD: CpcpService - CONSTRUCTOR
        // Evaluates to see if there is a service instance already running and opens the semaphore if already created.
        //
        public CpcpService()
        {
            // Only one instance of CPCP Service is allowed to run at a time
            // Open the semaphore if it exists. Otherwise, create new named semaphore.
            // At the end of constructor, check to see if another instance has acquired the semaphore.
            // Causes exception if not.

            bool continueCreation = true;
            // Semaphore setup and acquisition run inside one try so that any creation or access
            // error is logged before the constructor fails.
            try
            {
                // Created with initial count 0 and maximum 1. When this call creates the
                // semaphore, continueCreation comes back true and the zero count means this
                // instance now holds it. When the semaphore already exists, its count is left
                // unchanged and continueCreation comes back false.
                mGlobalSemaphore = new Semaphore(0, 1, CPCP_SEMAPHORE_NAME, out continueCreation);

                // An existing semaphore has count 1 only after its holder released it, as
                // Initialize's failure path and svcInitiateShutdown do. WaitOne(0) takes that
                // count without blocking, or returns false at once if another live instance still
                // holds it.
                if (continueCreation == false)
                {
                    // The semaphore already existed, so try to acquire it
                    continueCreation = mGlobalSemaphore.WaitOne(0);
                }
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                // Both catch blocks log and rethrow, so WCF cannot create the service object and
                // the host sees the original exception type.
                CpcpDevice.WriteLogEntry("CpcpService constructor: failed to acquire semaphore");
                throw;
            }
            catch (Exception excptn)
            {
                CpcpDevice.WriteLogEntry("CpcpService constructor: other semaphore problem " + excptn.Message);
                throw;
            }

            // Reached only when the semaphore already existed with count 0; throwing here stops
            // this second instance from being created alongside the first.
            if (continueCreation == false)
            {
                CpcpDevice.WriteLogEntry("CpcpService constructor: mGlobalSemaphore.WaitOne(0) returned false");
                throw new Exception("Failed to acquire semaphore");
            }

        }



        //
        // METHOD: Initialize - used for initialization
        //
        public void Initialize(DeviceCallbacks callbacks, string cpcpDeviceTypes, svcLoggingInfo logInfo, String deviceHandle)
        {

            // Fixed name and type registered for the device itself, as distinct from the names
            // clients pass later to svcRegisterApplication.
            string name = "CpcpService";
            string type = "PC";
            try
            {

                // The callbacks and device types are stored before anything can fail, because the
                // device metadata callback registered below reads both when the core asks for this
                // device's metadata.
                deviceCallbacks = callbacks;
                m_deviceTypes = cpcpDeviceTypes;
                /////////////////////////////////
                // Enable logging if requested
                CpcpAPI.CpcpError errCode;

                // A null logInfo leaves the core's debug-log setting untouched. Otherwise logging
                // is switched on with the given path and the third argument set to 1 (the
                // overwrite flag, as svcNotifyDebugMessageLoggingChange passes it), or switched
                // off with zeros.
                if (logInfo != null)
                {
                    if (logInfo.enable == true)
                    {
                        // The path goes in as a UTF-16 CoTaskMem string and is freed as soon as
                        // CamEnableDebugLogCs returns.
                        IntPtr pathfilename = Marshal.StringToCoTaskMemUni(logInfo.absolutePath);
                        errCode = NativeMethods.CamEnableDebugLogCs(1, pathfilename, 1);
                        FreeNativeMemory(pathfilename);
                    }
                    else
                        errCode = NativeMethods.CamEnableDebugLogCs(0, IntPtr.Zero, 0);

                    // A logging failure is only written to the log; initialization carries on.
                    if (errCode != CpcpError.CPCP_SUCCESS)
                        CpcpDevice.WriteLogEntry("CAM call to enable logging from service constructor failed.");
                }
                /////////////////////////////////

                // Cache some CPCP-specific code constants (shared from the core CAM)
                // Can't use Init params, because we only want to call CamSetApplicationContext once...
                // ...but CamInitialize can only take a single ponter to a discovery callback
                IntPtr port;
                IntPtr nativeVersionNumber;

                // Both outputs are raw pointer-sized values. The version is read as an ANSI string
                // from the memory it points to. The port pointer is not dereferenced; its numeric
                // value itself is formatted as decimal text.
                NativeMethods.CamGetCpcpConstantsCs(out port, out nativeVersionNumber);

                m_currentVersionNumber = Marshal.PtrToStringAnsi(nativeVersionNumber);
                // m_DiscoveryPort is later handed to ApiChecks.ValidateUrl together with every
                // destination address given to svcFindCommon.
                m_DiscoveryPort = port.ToString();

                // Set fields for Cpcp_Init
                // Start out with callbacks NULL

                // Retrieve device-specific callbacks
                // Retrieve application metadata callback
                // Retrieve device metadata callback
                initDeviceParams.retrieveApplicationMetadataCB = null;

                // Mandatory
                initDeviceParams.retrieveDeviceMetadataCB = new NativeMethods.RetrieveDeviceMetadata_f(RetrieveDeviceMetadataCInterface);

                // Register device-specific callback functions

                initDeviceParams.foundApplicationCB = null;
                // The device registration only answers metadata requests about the device itself;
                // all traffic callbacks stay null here and are registered per client in
                // svcRegisterApplication. Because initDeviceParams is static, its metadata
                // delegate stays reachable for the life of the process.
                initDeviceParams.foundDeviceCB = null;
                initDeviceParams.receiveDataCB = null;
                initDeviceParams.receiveDataAsyncCB = null;
                initDeviceParams.receiveDataAsyncStatusCB = null;
                initDeviceParams.receiveFileCB = null;
                initDeviceParams.receiveFileStatusCB = null;
                initDeviceParams.sendDataAsyncStatusCB = null;
                initDeviceParams.sendFileAsyncStatusCB = null;

                // Device metadata
                IntPtr pName = CopyToNative(name);
                // Strings are copied as zero-terminated UTF-8 by CopyToNative and freed right
                // after CamInitializeCs returns; a null or empty cpcpDeviceTypes reaches the core
                // as a null pointer.
                initDeviceParams.applicationName = pName;

                IntPtr pType = CopyToNative(type);
                initDeviceParams.applicationType = pType;

                IntPtr pDeviceTypes = CopyToNative(cpcpDeviceTypes);
                initDeviceParams.cpcpDeviceTypes = pDeviceTypes;

                // Set default interfaces
                initDeviceParams.channelType = CpcpAPI.CommChannelSelectionType.NO_CHANNELS;
                // No channel preference is given for the device registration: no channel type, no
                // address and port 0.
                initDeviceParams.ipAddress = null;
                initDeviceParams.port = 0;

                // Outputs from CamInitialize
                IntPtr pDeviceHandle = new IntPtr();
                // The discovery port output of CamInitializeCs is not read afterwards; this class
                // uses the value from CamGetCpcpConstantsCs instead.
                IntPtr pDiscoveryPort = new IntPtr();

                // Set application context and call Cpcp_Initialize
                CpcpError retCode = NativeMethods.CamInitializeCs(initDeviceParams, deviceHandle,
                                           out pDeviceHandle, out pDiscoveryPort);

                // The three UTF-8 copies are released whether CamInitializeCs succeeded or failed,
                // before the result is examined.
                FreeNativeMemory(pName);
                FreeNativeMemory(pType);
                FreeNativeMemory(pDeviceTypes);

                // check for failure
                if (retCode == CpcpError.CPCP_SUCCESS)
                {
                    // The requested deviceHandle went in; the handle the core assigned comes back
                    // as an ANSI string and becomes the static m_deviceHandle returned by
                    // svcGetDeviceHandle.
                    m_deviceHandle = Marshal.PtrToStringAnsi(pDeviceHandle);
                    GC.KeepAlive(mGlobalSemaphore);
                }
                else
                {
                    // The failure throws, which lands in the catch below, so the semaphore is
                    // released as well.
                    CpcpDevice.WriteLogEntry("CpcpService constructor: CamInitialize failed");
                    CpcpDevice.WriteLogEntry("Error code was" + retCode.ToString());
                    throw new Exception("Service initialization failed.");
                }

                // initialize the client context list
                clientContextList = new List<clientContext>(); // If the list already exists, then this will clear it
            }
            catch (Exception ex)
            {
                // release immediately because CamInitialize failed
                mGlobalSemaphore.Release();

                // Any exception in the try releases the semaphore, including a failure before
                // CamInitializeCs is called, so a later instance's constructor can take it with
                // WaitOne(0); the exception is then rethrown to the host.
                CpcpDevice.WriteLogEntry("CpcpService constructor exception: " + ex.Message);
                throw;
            }
        }

        //
        // METHOD: svcRegisterApplication
        //


        public svcCallStatus svcRegisterApplication(ref svcApplicationDescription applicationDescription,
                                                    string cpcpDeviceTypes,
                                                    svcCommChannel preferredCommChannel,
                                                    uint callbackFlags)
        {
            // Registers one client with the core and stores it in clientContextList. The ref
            // description carries the requested handle in and the assigned handle out. Errors from
            // the core come back in the returned status, while exceptions are logged and rethrown
            // to WCF.
            try
            {
                svcCallStatus status = new svcCallStatus();


                /*** 
                 *** We need to handle a very unusual race condition. This method will be called by CPCP HID NetSvc as soon as
                 *** it is connected to service. This may happen so fast that the Initialize method of the service will not be completed.
                 *** To address this, we use a flag CpcpSDevice.InitializationDome which is set towards the end of the
                 *** instantiation process in CpcpDevice class as a last step of constructor in the very last thread to execute.
                 *** This will only occur for CPCP HID Net. The issue does not occur for MCU based HID devices because they use 
                 *** Child devices to talk to CPCP.
                 ***************************************************************************************************/


                CpcpDevice.WriteLogEntry("svcRegisterApplication: Start");
                // Wait for initialization if it has not yet been done...
                CpcpDevice.WriteLogEntry("svcRegisterApplication: starting wait for initialization ");
                // Polls CpcpDevice.InitializationDone up to 100 times with 100 ms sleeps, about 10
                // seconds in all. For example, if the flag becomes true during the third sleep,
                // the loop exits with retryCount = 3.
                int retryCount = 0;
                while ((retryCount < 100) && !CpcpDevice.InitializationDone)
                {
                    Thread.Sleep(100);
                    retryCount++;
                }
                CpcpDevice.WriteLogEntry("svcRegisterApplication: wait for initialization finished, retryCount =" + retryCount.ToString());

                // check if we ran out of time waiting for initializationDone to be set
                if (retryCount >= 100)
                {
                    // A timeout is reported as CPCP_APPLICATION_ERROR in the status rather than
                    // thrown, and nothing is registered with the core.
                    status.errorCode = (int)CpcpError.CPCP_APPLICATION_ERROR;
                    CpcpDevice.WriteLogEntry("svcRegisterApplication: 10 second wait for initialization completion failed");
                    return status;
                }

                // A fresh structure is built per client. Every traffic callback points at this
                // service's CInterface methods, which find the client again through the
                // applicationHandle argument the core passes back.
                NativeMethods.Cpcp_Init_t initParamsForApp = new NativeMethods.Cpcp_Init_t();

                // Register application-specific callback functions
                initParamsForApp.retrieveDeviceMetadataCB = null;
                initParamsForApp.foundApplicationCB = new CpcpUtilities.NativeMethods.FoundApplication_f(FoundApplicationCInterface);
                initParamsForApp.foundDeviceCB = new CpcpUtilities.NativeMethods.FoundDevice_f(FoundDeviceCInterface);
                initParamsForApp.receiveDataCB = new CpcpUtilities.NativeMethods.ReceiveData_f(ReceiveDataCInterface);
                initParamsForApp.receiveDataAsyncCB = new CpcpUtilities.NativeMethods.ReceiveDataAsync_f(ReceiveDataAsyncCInterface);
                initParamsForApp.receiveDataAsyncStatusCB = new CpcpUtilities.NativeMethods.ReceiveDataAsyncStatus_f(ReceiveDataAsyncStatusCInterface);
                initParamsForApp.receiveFileCB = new CpcpUtilities.NativeMethods.ReceiveFile_f(ReceiveFileCInterface);
                initParamsForApp.receiveFileStatusCB = new CpcpUtilities.NativeMethods.ReceiveFileStatus_f(ReceiveFileStatusCInterface);
                initParamsForApp.sendDataAsyncStatusCB = new CpcpUtilities.NativeMethods.SendDataAsyncStatus_f(SendDataAsyncStatusCInterface);
                initParamsForApp.sendFileAsyncStatusCB = new CpcpUtilities.NativeMethods.SendFileAsyncStatus_f(SendFileAsyncStatusCInterface);

                // Retrieve application metadata callback
                initParamsForApp.retrieveApplicationMetadataCB = new CpcpUtilities.NativeMethods.RetrieveApplicationMetadata_f(RetrieveApplicationMetadataCInterface);
                //0x1FF = 000111111111 = this value indicates that the client app is providing all mandatory call backs
                if (callbackFlags != CallbackFlags.AllFlags)
                {
                    // callbackFlags is a bit mask in which each clear bit drops the matching
                    // delegate, so the core gets no handler for that event. For example, flags
                    // with only FindDevice and ReceiveData set keep foundDeviceCB and
                    // receiveDataCB and null the other eight.
                    if ((callbackFlags & CallbackFlags.FindApplication) == 0)
                        initParamsForApp.foundApplicationCB = null;
                    if ((callbackFlags & CallbackFlags.FindDevice) == 0)
                        initParamsForApp.foundDeviceCB = null;
                    if ((callbackFlags & CallbackFlags.ReceiveData) == 0)
                        initParamsForApp.receiveDataCB = null;
                    if ((callbackFlags & CallbackFlags.ReceiveDataAsync) == 0)
                        initParamsForApp.receiveDataAsyncCB = null;
                    if ((callbackFlags & CallbackFlags.ReceiveDataAsyncStatus) == 0)
                        initParamsForApp.receiveDataAsyncStatusCB = null;
                    if ((callbackFlags & CallbackFlags.ReceiveFile) == 0)
                        initParamsForApp.receiveFileCB = null;
                    if ((callbackFlags & CallbackFlags.ReceiveFileStatus) == 0)
                        initParamsForApp.receiveFileStatusCB = null;
                    if ((callbackFlags & CallbackFlags.SendDataAsyncStatus) == 0)
                        initParamsForApp.sendDataAsyncStatusCB = null;
                    if ((callbackFlags & CallbackFlags.SendFileAsyncStatus) == 0)
                        initParamsForApp.sendFileAsyncStatusCB = null;
                    if ((callbackFlags & CallbackFlags.RetrieveApplicationMetadata) == 0)
                        initParamsForApp.retrieveApplicationMetadataCB = null;


                }

                // Preferred comm channel

                initParamsForApp.channelType = (CommChannelSelectionType)preferredCommChannel.type;
                // The channel preference is copied straight from the client: the type is cast to
                // the core's selection enum and the port is cast to Int32.
                initParamsForApp.ipAddress = preferredCommChannel.ipAddress;
                initParamsForApp.port = (Int32)preferredCommChannel.port;

                // Application metadata
                initParamsForApp.applicationName = CopyToNative(applicationDescription.applicationName);
                initParamsForApp.applicationType = CopyToNative(applicationDescription.applicationType);
                initParamsForApp.applicationVersion = CopyToNative(applicationDescription.applicationVersion);

                // Device metadata
                initParamsForApp.cpcpDeviceTypes = CopyToNative(cpcpDeviceTypes);


                initParamsForApp.retrieveDeviceMetadataCB = null;
                // Outputs of Cpcp_Initialize
                IntPtr pAppHandle = new IntPtr();
                IntPtr pDiscoveryPort = new IntPtr();

                CpcpError retCode;

                retCode = NativeMethods.CamInitializeCs(
                        initParamsForApp, applicationDescription.applicationHandle,
                        out pAppHandle, out pDiscoveryPort);

                // The UTF-8 copies are released as soon as CamInitializeCs returns, whether it
                // succeeded or not.
                FreeNativeMemory(initParamsForApp.applicationName);
                FreeNativeMemory(initParamsForApp.applicationType);
                FreeNativeMemory(initParamsForApp.applicationVersion);
                FreeNativeMemory(initParamsForApp.cpcpDeviceTypes);

                // check for failure

                if (retCode == CpcpError.CPCP_SUCCESS)
                {
                    // The handle the core assigned overwrites the requested one in the caller's
                    // description and becomes the key for routing callbacks to this client.
                    applicationDescription.applicationHandle = Marshal.PtrToStringAnsi(pAppHandle);

                    // Save client context info
                    IContextChannel chContext = OperationContext.Current.Channel;
                    // OperationContext.Current is set only inside the incoming call, so the
                    // channel and callback proxy must be captured here, during registration.
                    ICpcpCallbacks_Version_1_0_0 cbContext = OperationContext.Current.GetCallbackChannel<ICpcpCallbacks_Version_1_0_0>();
                    clientContext currentContext = new clientContext(chContext, cbContext, applicationDescription.applicationHandle, initParamsForApp);
                    // The stored entry also holds initParamsForApp, which keeps this client's
                    // delegates reachable while it stays registered.
                    ContextAddInfo(currentContext);

                    // Register for Faulted event to handle application crashing
                    OperationContext.Current.Channel.Faulted += new EventHandler(ClientCrashed);
                    // Both Faulted and Closed are routed to ClientCrashed, so cleanup runs whether
                    // the client drops its channel or closes it.
                    OperationContext.Current.Channel.Closed += new EventHandler(ClientCrashed);
                }
                else
                {
                    // On failure no context is stored, and the core's error code is returned
                    // together with these details.
                    status.details = "svcRegisterApplication failed";
                }

                status.errorCode = (int)retCode;
                CpcpDevice.WriteLogEntry("svcRegisterApplication: End");
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcRegisterApplication exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcFindCommon
        //
        // Common code to all svcFind methods
        public svcCallStatus svcFindCommon(string localApplicationHandle,
                                           bool findDevice,
                                           bool async,
                                           string destinationAddress,
                                           string deviceTypes,
                                           string applicationName,
                                           string applicationTypes,
                                           int timeout,
                                           out svcMultiType response)
        {
            // Dispatches to one of four finders chosen by the two flags. In async mode,
            // response.Value receives a request identifier string. In sync mode, it receives a
            // svcDeviceDescription or an svcApplicationDescription array.
            svcCallStatus status = new svcCallStatus();
            response = new svcMultiType();
            string responseIdentifier;
            svcDeviceDescription respDeviceDescription;
            svcApplicationDescription[] respApplicationDescription;


            string urlToUse = null;

            if (async == true)
            {
                if (!string.IsNullOrEmpty(destinationAddress))
                {
                    // In async mode the destination is optional. Without one, urlToUse stays null
                    // and the core gets a null address. With one, ApiChecks.ValidateUrl must
                    // accept it, given m_DiscoveryPort; otherwise the call returns
                    // CPCP_BAD_IP_ADDRESS.
                    urlToUse = ApiChecks.ValidateUrl(destinationAddress, m_DiscoveryPort);

                    if (urlToUse == null)
                    {
                        status.errorCode = (int)CpcpError.CPCP_BAD_IP_ADDRESS;
                        status.details = "destination address is not a valid URI";
                        return status;
                    }
                }

                if (findDevice == true)
                {
                    status = svcFindDeviceAsync(localApplicationHandle, urlToUse, deviceTypes, timeout, out responseIdentifier
                                                 );
                    if (status.errorCode == 0)
                    {
                        // response.Value is filled only on success; on failure it stays the empty
                        // svcMultiType created at the top.
                        response.Value = responseIdentifier;
                    }
                }
                else
                {
                    status = svcFindApplicationAsync(localApplicationHandle, urlToUse, applicationName, applicationTypes, deviceTypes, timeout, out responseIdentifier
                                                      );

                    if (status.errorCode == 0)
                    {
                        response.Value = responseIdentifier;
                    }
                }
            }
            else
            {
                // synchronous
                if (string.IsNullOrEmpty(destinationAddress))
                {
                    // Sync mode requires a destination. Both checks only record an error, and the
                    // single test below returns whichever error was recorded last.
                    status.errorCode = (int)CpcpError.CPCP_BAD_IP_ADDRESS;
                    status.details = "destination address is null";
                }

                urlToUse = ApiChecks.ValidateUrl(destinationAddress, m_DiscoveryPort);
                if (urlToUse == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_IP_ADDRESS;
                    status.details = "destination address is not a valid URI";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }

                if (findDevice == true)
                {
                    // The validated URL, not the raw address, is passed on; the result is copied
                    // into response only when errorCode is 0.
                    status = svcFindDeviceByUrl(localApplicationHandle, urlToUse, deviceTypes, out respDeviceDescription);

                    if (status.errorCode == 0)
                    {
                        response.Value = respDeviceDescription;
                    }

                }
                else
                {
                    // Application lookups pass the name, type and device type filters through
                    // unchanged; svcFindApplicationByUrl turns them into native strings.
                    status = svcFindApplicationByUrl(localApplicationHandle, urlToUse, applicationName, applicationTypes, deviceTypes, out respApplicationDescription);

                    if (status.errorCode == 0)
                    {
                        response.Value = respApplicationDescription;
                    }

                }
            }

            return status;
        }



        //
        // METHOD: svcFindDeviceAsync
        //
        // Asynchronous call to find cpcp device using current network config
        private svcCallStatus svcFindDeviceAsync(string applicationHandle,
                                                 string destinationAddress,
                                                 string deviceTypes,
                                                 int timeout,
                                                 out string identifier
                                                 )
        {
            // Starts an asynchronous device search through CamFindDeviceCs and returns the core's
            // request identifier; on failure identifier keeps its initial value and the status
            // carries the core's code.
            try
            {
                CpcpError errorCode;
                svcCallStatus status = new svcCallStatus();

                // Application-specific info
                IntPtr pDeviceTypes = CopyToNative(deviceTypes);

                // Request identifier from CamFindDevice
                IntPtr pidentifier;
                identifier = "";


                // A null or empty deviceTypes filter reaches the core as a null pointer, because
                // CopyToNative returns IntPtr.Zero for it.
                errorCode = NativeMethods.CamFindDeviceCs(
                                      applicationHandle, destinationAddress,
                                      pDeviceTypes, timeout,
                                      out pidentifier);

                FreeNativeMemory(pDeviceTypes);

                status.errorCode = (int)errorCode;
                if (errorCode != 0)
                {
                    status.details = "svcFindDeviceAsync failed";
                    CpcpDevice.WriteLogEntry("CamFindDeviceCs failed with error: " + CpcpAPI.Utilities.CpcpErrorToString(errorCode));

                }
                else
                {
                    // The identifier memory is released through CamFreeIdentifierCs, so it is
                    // copied to a managed string first.
                    identifier = Marshal.PtrToStringAnsi(pidentifier);
                    // free pidentifier memory
                    NativeMethods.CamFreeIdentifierCs(pidentifier);
                }

                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcFindDeviceAsync exception: " + e.Message);
                throw;
            }

        }

        private svcCallStatus svcFindDeviceByUrl(string applicationHandle,
                                                 string addressToUse,
                                                 string deviceTypes,
                                                 out svcDeviceDescription devDescription
                                                 )
        {
            // Synchronous device lookup at one URL. A success with a null description pointer is
            // still reported as success, with devDescription null. A success with a description
            // copies types, handle and metadata version out, then returns the native block to
            // CamFreeDeviceDescriptionCs.
            try
            {
                CpcpError errorCode;
                IntPtr nativeDeviceDescription = new IntPtr();
                NativeMethods.Cpcp_DeviceDescription_t deviceStructure = new NativeMethods.Cpcp_DeviceDescription_t();
                devDescription = null;
                svcCallStatus status = new svcCallStatus();
                status.errorCode = 0;

                IntPtr pDeviceTypes = CopyToNative(deviceTypes);
                // The device types filter goes in as UTF-8 and is freed immediately after the
                // call, before the result is examined.
                errorCode = NativeMethods.CamFindDeviceByUrlCs(
                                            applicationHandle, addressToUse, pDeviceTypes, out nativeDeviceDescription
                                            );
                FreeNativeMemory(pDeviceTypes);

                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    if (nativeDeviceDescription != IntPtr.Zero)
                    {
                        // types is a native string pointer decoded with CopyToManaged, while
                        // handle arrives already marshalled as a managed string in the structure.
                        deviceStructure = (NativeMethods.Cpcp_DeviceDescription_t)Marshal.PtrToStructure(nativeDeviceDescription, typeof(NativeMethods.Cpcp_DeviceDescription_t));
                        devDescription = new svcDeviceDescription();
                        devDescription.deviceTypes = CopyToManaged(deviceStructure.types);
                        devDescription.deviceHandle = deviceStructure.handle;
                        devDescription.metadataVersion = deviceStructure.metadataVersion;
                        NativeMethods.CamFreeDeviceDescriptionCs(ref nativeDeviceDescription);
                    }
                    else
                    {
                        devDescription = null;
                    }

                }

                status.errorCode = (int)errorCode;
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcFindDeviceByUrl exception: " + e.Message);
                throw;
            }

        }

        private svcCallStatus svcFindApplicationAsync(string applicationHandle,
                                                      string destinationAddress,
                                                      string applicationName,
                                                      string applicationType,
                                                      string deviceTypes,
                                                      int timeout,
                                                      out string identifier)
        {
            // Same flow as svcFindDeviceAsync, with name, type and device type filters. Each
            // filter that is null or empty reaches the core as a null pointer.
            try
            {
                CpcpError errorCode;
                svcCallStatus status = new svcCallStatus();

                // Request identifier from CamFindDevice
                IntPtr pidentifier;
                identifier = "";

                // Application-specific info
                IntPtr pAppName = CopyToNative(applicationName);
                IntPtr pAppType = CopyToNative(applicationType);
                IntPtr pDevTypes = CopyToNative(deviceTypes);

                // The three filter strings are freed right after the call, whatever it returned.
                errorCode = NativeMethods.CamFindApplicationCs(
                                             applicationHandle, destinationAddress,
                                             pAppName, pAppType, pDevTypes,
                                             timeout,
                                             out pidentifier);

                FreeNativeMemory(pAppType);
                FreeNativeMemory(pAppName);
                FreeNativeMemory(pDevTypes);

                status.errorCode = (int)errorCode;
                if (errorCode != 0)
                {
                    CpcpDevice.WriteLogEntry("CamFindApplication failed with error code:" + errorCode.ToString());
                    status.details = "svcFindApplicationAsync failed";
                }
                else
                {
                    identifier = Marshal.PtrToStringAnsi(pidentifier);
                    // free pidentifier memory
                    NativeMethods.CamFreeIdentifierCs(pidentifier);
                }

                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcFindApplicationAsync exception: " + e.Message);
                throw;
            }
        }

        private svcCallStatus svcFindApplicationByUrl(string applicationHandle,
                                                      string destinationAddress,
                                                      string applicationName,
                                                      string applicationTypes,
                                                      string deviceTypes,
                                                      out svcApplicationDescription[] applicationList )
        {
            // Synchronous application lookup at one URL. Unlike the async path, the destination is
            // passed as a UTF-8 native string rather than a managed string.
            try
            {
                svcCallStatus status = new svcCallStatus();
                applicationList = null;

                CpcpError errorCode = CpcpError.CPCP_SUCCESS;
                IntPtr nativeApplicationList = new IntPtr();
                Int32 numFoundApplication = 0;

                // Application-specific info
                IntPtr pDestinationAddress = CopyToNative(destinationAddress);
                IntPtr pAppName = CopyToNative(applicationName);
                IntPtr pAppType = CopyToNative(applicationTypes);
                IntPtr pDevTypes = CopyToNative(deviceTypes);

                // The core returns a pointer to an array of application descriptions and its
                // element count through the two out parameters.
                errorCode = NativeMethods.CamFindApplicationByUrlCs(
                                             applicationHandle, pDestinationAddress,
                                             pAppName, pAppType,
                                             pDevTypes,
                                             out nativeApplicationList,
                                             out numFoundApplication);
                FreeNativeMemory(pDestinationAddress);
                FreeNativeMemory(pAppType);
                FreeNativeMemory(pAppName);
                FreeNativeMemory(pDevTypes);

                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    // The core returns a contiguous array of numFoundApplication structures, and
                    // entry i starts at the base plus i times Marshal.SizeOf of the structure.
                    // With three entries of size S, they sit at base, base+S and base+2S. A null
                    // list on success gives an empty array rather than null.
                    if (nativeApplicationList != IntPtr.Zero)
                    {
                        applicationList = new svcApplicationDescription[numFoundApplication];
                        NativeMethods.Cpcp_ApplicationDescription_t nativeFoundApplication = new NativeMethods.Cpcp_ApplicationDescription_t();
                        IntPtr nextItem = nativeApplicationList;
                        for (int i = 0; i < numFoundApplication; i++)
                        {
                            // This PtrToStructure overload fills an existing object in place, so
                            // one instance is reused for every entry; its fields are copied into
                            // new strings before the pointer moves on.
                            Marshal.PtrToStructure(nextItem, nativeFoundApplication);

                            string foundName = CopyToManaged(nativeFoundApplication.name);
                            string foundTypes = CopyToManaged(nativeFoundApplication.types);
                            string foundVersion = CopyToManaged(nativeFoundApplication.version);
                            applicationList[i] = new svcApplicationDescription(foundName, foundTypes, nativeFoundApplication.handle, foundVersion);

                            int offset = Marshal.SizeOf(nativeFoundApplication);
                            nextItem = nextItem + offset;
                        }
                    
                        // The list goes back to the core with the same count it came with, after
                        // every entry has been copied out.
                        NativeMethods.CamFreeApplicationListCs(nativeApplicationList, numFoundApplication);
                    }
                    else
                    {
                        applicationList = new svcApplicationDescription[0];
                    }
                    status.errorCode = 0;

                }
                else
                {
                    status.errorCode = (int)errorCode;
                    status.details = "svcFindApplicationByUrl failed";
                }
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcFindApplicationByUrl exception: " + e.Message);
                throw;
            }
        }




        //
        // METHOD: svcGetDeviceMetadata
        //
        // Retrieves the metadata from a found device
        public svcCallStatus svcGetDeviceMetadata(string applicationHandle,
                                                  string destinationHandle,
                                                  out svcDeviceMetadata remoteDeviceMetadata)
        {
            // Fetches a remote device's metadata block by handle, flattens it into
            // svcDeviceMetadata and frees the native block. A handle that ApiChecks.IsGuid rejects
            // returns CPCP_BAD_UNIQUE_ID without calling the core.
            try
            {

                remoteDeviceMetadata = new svcDeviceMetadata();

                CpcpError errorCode;
                svcCallStatus status = new svcCallStatus();

                NativeMethods.Cpcp_DeviceMetadata_t mdStruct = new NativeMethods.Cpcp_DeviceMetadata_t();
                IntPtr pMetadata = IntPtr.Zero;

                // check device handle is a UUID


                if (destinationHandle == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is null";
                }
                if (!ApiChecks.IsGuid(destinationHandle))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is not a proper UUID string";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }


                // Use DeviceHandle to retrieve remote device metadata
                errorCode = NativeMethods.CamGetDeviceMetadataCs(
                                    applicationHandle, destinationHandle, out pMetadata);

                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    // Every string field is a native pointer; CopyToManaged turns both null
                    // pointers and zero-length strings into null.
                    mdStruct = (NativeMethods.Cpcp_DeviceMetadata_t)Marshal.PtrToStructure(pMetadata, typeof(NativeMethods.Cpcp_DeviceMetadata_t));

                    // Copy the managed metadata required to build a CPCPServies
                    remoteDeviceMetadata.name = CopyToManaged(mdStruct.name);
                    remoteDeviceMetadata.types = CopyToManaged(mdStruct.types);
                    remoteDeviceMetadata.handle = CopyToManaged(mdStruct.handle);
                    remoteDeviceMetadata.osName = CopyToManaged(mdStruct.osName);
                    remoteDeviceMetadata.osVersion = CopyToManaged(mdStruct.osVersion);
                    remoteDeviceMetadata.cpcpVersion = CopyToManaged(mdStruct.cpcpVersion);
                    remoteDeviceMetadata.manufacturer = CopyToManaged(mdStruct.deviceModel.manufacturer);
                    remoteDeviceMetadata.manufacturerUrl = CopyToManaged(mdStruct.deviceModel.manufacturerUrl);
                    remoteDeviceMetadata.modelName = CopyToManaged(mdStruct.deviceModel.modelName);
                    remoteDeviceMetadata.modelNumber = CopyToManaged(mdStruct.deviceModel.modelNumber);
                    remoteDeviceMetadata.modelUrl = CopyToManaged(mdStruct.deviceModel.modelUrl);
                    remoteDeviceMetadata.presentationUrl = CopyToManaged(mdStruct.deviceModel.presentationUrl);
                    remoteDeviceMetadata.firmwareVersion = CopyToManaged(mdStruct.firmwareVersion);
                    remoteDeviceMetadata.serialNumber = CopyToManaged(mdStruct.serialNumber);
                    remoteDeviceMetadata.location = CopyToManaged(mdStruct.location);
                    remoteDeviceMetadata.geoLocation = CopyToManaged(mdStruct.geoLocation);
                    remoteDeviceMetadata.metadataVersion = mdStruct.metadataVersion;

                    remoteDeviceMetadata.commChannel = new svcCommChannelInfo();

                    // The channel properties use a layout per type. Ethernet reads the enet addr
                    // and fqdn. Wi-Fi also reads the ssid into id. Any type not listed is read
                    // through the enet layout and reported as UNKNOWN.
                    if (mdStruct.commChannel.type == CommChannelType.ETHERNET)
                    {
                        remoteDeviceMetadata.commChannel.type = svcCommChannelTypes.ETHERNET;
                        remoteDeviceMetadata.commChannel.addr =
                            CopyToManaged(mdStruct.commChannel.properties.enet.addr);
                        remoteDeviceMetadata.commChannel.name =
                            CopyToManaged(mdStruct.commChannel.properties.enet.fqdn);
                    }
                    else if (mdStruct.commChannel.type == CommChannelType.WIFI)
                    {
                        remoteDeviceMetadata.commChannel.type = svcCommChannelTypes.WIFI;
                        remoteDeviceMetadata.commChannel.addr =
                            CopyToManaged(mdStruct.commChannel.properties.wifi.addr);
                        remoteDeviceMetadata.commChannel.id =
                            CopyToManaged(mdStruct.commChannel.properties.wifi.ssid);
                        remoteDeviceMetadata.commChannel.name =
                            CopyToManaged(mdStruct.commChannel.properties.wifi.fqdn);
                    }
                    else if (mdStruct.commChannel.type == CommChannelType.VPN)
                    {
                        remoteDeviceMetadata.commChannel.type = svcCommChannelTypes.VPN;
                        remoteDeviceMetadata.commChannel.addr =
                            CopyToManaged(mdStruct.commChannel.properties.wifi.addr);
                        remoteDeviceMetadata.commChannel.name =
                            CopyToManaged(mdStruct.commChannel.properties.wifi.fqdn);
                    }
                    else
                    {
                        remoteDeviceMetadata.commChannel.type = svcCommChannelTypes.UNKNOWN;
                        remoteDeviceMetadata.commChannel.addr =
                            CopyToManaged(mdStruct.commChannel.properties.enet.addr);
                        remoteDeviceMetadata.commChannel.name =
                            CopyToManaged(mdStruct.commChannel.properties.enet.fqdn);
                    }

                    // The block is freed only on success. On failure pMetadata is not touched, and
                    // remoteDeviceMetadata stays an empty object.
                    NativeMethods.CamFreeDeviceMetadataCs(ref pMetadata);
                    status.errorCode = 0;
                }
                else
                {
                    status.errorCode = (int)errorCode;
                }

                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetDeviceMetadata exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcGetApplicationMetadata
        //
        // Retrieves the metadata from a found app
        public svcCallStatus svcGetApplicationMetadata(string applicationHandle,
                                                      string destinationHandle,
                                                      out svcApplicationMetadata remoteApplicationMetadata)
        {
            // Same pattern as svcGetDeviceMetadata for an application: handle check,
            // CamGetApplicationMetadataCs, a copy of every string field, then
            // CamFreeApplicationMetadataCs on success only.
            try
            {

                remoteApplicationMetadata = new svcApplicationMetadata();
                CpcpError errorCode;
                svcCallStatus status = new svcCallStatus();

                NativeMethods.Cpcp_ApplicationMetadata_t mdStruct = new NativeMethods.Cpcp_ApplicationMetadata_t();
                IntPtr pMetadata = IntPtr.Zero;

                // check device handle is a UUID


                if (destinationHandle == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is null";
                }
                if (!ApiChecks.IsGuid(destinationHandle))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is not a proper UUID string";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }


                // Use DeviceHandle to retrieve remote device metadata
                errorCode = NativeMethods.CamGetApplicationMetadataCs(
                                    applicationHandle, destinationHandle, out pMetadata);

                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    mdStruct = (NativeMethods.Cpcp_ApplicationMetadata_t)Marshal.PtrToStructure(pMetadata, typeof(NativeMethods.Cpcp_ApplicationMetadata_t));

                    // Copy the managed metadata required to build a CPCPServies

                    remoteApplicationMetadata.name = CopyToManaged(mdStruct.name);
                    remoteApplicationMetadata.types = CopyToManaged(mdStruct.types);
                    remoteApplicationMetadata.version = CopyToManaged(mdStruct.version);

                    remoteApplicationMetadata.handle = CopyToManaged(mdStruct.handle);
                    remoteApplicationMetadata.description = CopyToManaged(mdStruct.description);
                    remoteApplicationMetadata.publisher = CopyToManaged(mdStruct.publisher);
                    remoteApplicationMetadata.publisherUrl = CopyToManaged(mdStruct.publisherUrl);
                    remoteApplicationMetadata.productUrl = CopyToManaged(mdStruct.productUrl);
                    remoteApplicationMetadata.customDeviceName = CopyToManaged(mdStruct.customDeviceName);
                    remoteApplicationMetadata.customLocation = CopyToManaged(mdStruct.customLocation);
                    remoteApplicationMetadata.customMetadata = CopyToManaged(mdStruct.customMetadata);

                    NativeMethods.CamFreeApplicationMetadataCs(ref pMetadata);
                    status.errorCode = 0;
                }
                else
                {
                    status.errorCode = (int)errorCode;
                }

                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetApplicationMetadata exception: " + e.Message);
                throw;
            }
        }


        //
        // METHOD: svcSendData
        //
        // sends payload to specified device
        public svcCallStatus svcSendDataCommon(string applicationHandle,
                                               string destinationHandle,
                                               string metadata,
                                               byte[] sendBuffer,
                                               bool async,
                                               out svcMultiType response)
        {
            // Sends a byte payload with optional metadata to a destination handle. Sync mode
            // returns the destination's reply bytes in response.Value. Async mode returns an
            // identifier string, the kind svcGetSendDataStatus and svcCancelSendData accept.
            try
            {

                response = new svcMultiType();
                IntPtr responseIdentifier = IntPtr.Zero;
                
                CpcpError errorCode;
                svcCallStatus status = new svcCallStatus();

                if (destinationHandle == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is null";
                }
                if (!ApiChecks.IsGuid(destinationHandle))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is not a proper UUID string";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }

                // Convert and copy buffer to native memory

                IntPtr pSendBuffer = IntPtr.Zero;
                uint sendBufferLength = 0;

                // A null or empty payload is sent as a null pointer with length 0; otherwise the
                // bytes are copied to CoTaskMem. FreeCoTaskMem ignores IntPtr.Zero, so the frees
                // below need no special case for the empty payload.
                if (sendBuffer != null && sendBuffer.Length > 0)
                {
                    sendBufferLength = (uint)sendBuffer.Length;
                    pSendBuffer = Marshal.AllocCoTaskMem(sendBuffer.Length);
                    Marshal.Copy(sendBuffer, 0, pSendBuffer, sendBuffer.Length);
                }

                IntPtr pMetadata = CopyToNative(metadata);

                if (async == false)
                {
                    IntPtr pResponseBuffer = new IntPtr();
                    uint responseBufferLength = 0;

                    // Make request
                    errorCode =
                        NativeMethods.CamSendDataCs(
                              applicationHandle,
                              destinationHandle,
                              pMetadata,
                              pSendBuffer, sendBufferLength,
                              out pResponseBuffer, out responseBufferLength);
                    
                    FreeNativeMemory(pMetadata);
                    Marshal.FreeCoTaskMem(pSendBuffer);
                    status.errorCode = (int)errorCode;


                    // Extract managed response data
                    if (errorCode == CpcpError.CPCP_SUCCESS)
                    {
                        // A null reply pointer or zero length leaves response.Value unset.
                        // Otherwise the reply is copied into a managed array (12 bytes give a
                        // 12-element array) before the native buffer goes back to
                        // CamFreeSendDataCs.
                        if (pResponseBuffer != IntPtr.Zero && responseBufferLength > 0)
                        {
                            byte[] responseBuffer = new byte[responseBufferLength];
                            Marshal.Copy(pResponseBuffer, responseBuffer, 0, (int)responseBufferLength);
                            // Free the response buffer
                            NativeMethods.CamFreeSendDataCs(pResponseBuffer);
                            response.Value = responseBuffer;
                        }
                        NativeMethods.CamFreeIdentifierCs(responseIdentifier);
                    }
                    else
                    {
                        status.details = "SendData failed";
                    }
                }
                else // Async
                {
                    // request an identifier from cpcp core
                    errorCode =
                       NativeMethods.CamSendDataAsyncCs(
                              applicationHandle,
                              destinationHandle,
                              pMetadata,
                              pSendBuffer, sendBufferLength,
                              out responseIdentifier);
                    
                    FreeNativeMemory(pMetadata);
                    Marshal.FreeCoTaskMem(pSendBuffer);
                    status.errorCode = (int)errorCode;

                    // Extract managed response data
                    if (errorCode == CpcpError.CPCP_SUCCESS)
                    {
                        // The identifier is copied into a managed string before
                        // CamFreeIdentifierCs releases the core's copy.
                        response.Value = Marshal.PtrToStringAnsi(responseIdentifier);
                        NativeMethods.CamFreeIdentifierCs(responseIdentifier);
                    }
                    else
                    {
                        status.details = "SendData failed";
                    }
                }

                return status;

            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("SendData exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcGetSendDataStatus
        //

        public svcCallStatus svcGetSendDataStatus(string applicationHandle,
                                          string identifier,
                                          out svcDataStatusInfo dataStatus)
        {
            try
            {
                // Queries the core for the progress of an async send by identifier, converts the
                // native status block into svcDataStatusInfo, then frees it with
                // CamFreeDataStatusInfoCs.
                svcCallStatus status = new svcCallStatus();
                dataStatus = null;

                IntPtr nativeStatus = new IntPtr();

                // Make request
                CpcpError errorCode =
                    NativeMethods.CamGetSendDataStatusCs(
                    applicationHandle, identifier, out nativeStatus);
                
                // A failed call or a null status pointer returns early with dataStatus left null
                // and nothing to free.
                status.errorCode = (int)errorCode;
                if (errorCode != CpcpError.CPCP_SUCCESS || nativeStatus == IntPtr.Zero)
                {
                    status.errorCode = (int)errorCode;
                    status.details = "svcGetSendDataStatus failed";
                    return status;
                }

                NativeMethods.Cpcp_DataStatusInfo_t transferInfo =
                       (NativeMethods.Cpcp_DataStatusInfo_t)Marshal.PtrToStructure(
                       nativeStatus, typeof(NativeMethods.Cpcp_DataStatusInfo_t));

                dataStatus = new svcDataStatusInfo(transferInfo.identifier,
                                                       transferInfo.bytesSent,
                                                       transferInfo.bytesReceived,
                                                       (int)transferInfo.status);

                // Free the response memory
                NativeMethods.CamFreeDataStatusInfoCs(nativeStatus);
                status.errorCode = 0;
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetSendDataStatus exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcCancelSendData
        //

        public svcCallStatus svcCancelSendData(string applicationHandle,
                                  string identifier,
                                  out svcDataStatusInfo dataStatus)
        {
            try
            {

                // Cancels an async send and returns the transfer state in the same form as
                // svcGetSendDataStatus, freeing the native block the same way.
                svcCallStatus status = new svcCallStatus();
                dataStatus = null;

                IntPtr nativeStatus = new IntPtr();

                CpcpError errorCode =
                    NativeMethods.CamCancelSendDataCs(
                    applicationHandle, identifier, out nativeStatus);

                status.errorCode = (int)errorCode;
                if (errorCode != CpcpError.CPCP_SUCCESS || nativeStatus == IntPtr.Zero)
                {
                    status.errorCode = (int)errorCode;
                    status.details = "svcCancelSendData failed";
                    return status;
                }

                // Initialize the data structure
                NativeMethods.Cpcp_DataStatusInfo_t transferInfo =
                       (NativeMethods.Cpcp_DataStatusInfo_t)Marshal.PtrToStructure(nativeStatus,
                       typeof(NativeMethods.Cpcp_DataStatusInfo_t));

                dataStatus = new svcDataStatusInfo(transferInfo.identifier,
                                                   transferInfo.bytesSent,
                                                   transferInfo.bytesReceived,
                                                   (int)transferInfo.status);

                // Free the response memory
                NativeMethods.CamFreeDataStatusInfoCs(nativeStatus);
                status.errorCode = 0;
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcCancelSendData exception: " + e.Message);
                throw;
            }
        }


        //
        // METHOD: svcSendFileAsync
        //
        // sends filepath to specified device
        public svcCallStatus svcSendFileAsync(string applicationHandle,
                                               string destinationHandle,
                                               string metadata,
                                               string filename,
                                               out svcFileDescription fileDescriptor)
        {

            try
            {
                // Starts a file transfer. The file must exist locally, and the core is told its
                // size in whole kilobytes. Each failing check overwrites the previous error, so
                // the last one found is returned.
                svcCallStatus status = new svcCallStatus();
                fileDescriptor = null;

                if (destinationHandle == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is null";
                }
                if (!ApiChecks.IsGuid(destinationHandle))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is not a proper UUID string";
                }
                if (filename == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_FILE;
                    status.details = "filename is null";
                }
                if (!File.Exists(filename))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_FILE;
                    status.details = "file does not exist in specified path";
                }


                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }

                CpcpError errorCode;
                IntPtr responseIdentifier;
                string identifier;
                FileInfo fileNameInfo = new FileInfo(filename);

                IntPtr pMetadata = CopyToNative(metadata);
                IntPtr pFilename = CopyToNative(filename);


                // The size is the byte length divided by 1024 with integer division: 1536 bytes
                // become 1 and a 900-byte file becomes 0. The same value is stored in the returned
                // svcFileDescription.
                errorCode =
                    NativeMethods.CamSendFileCs(
                          applicationHandle,
                          destinationHandle,
                          pMetadata,
                          pFilename,
                          (uint)(fileNameInfo.Length / 1024),
                          0,                    // File transfer are always advanced
                          out responseIdentifier);


                FreeNativeMemory(pMetadata);
                FreeNativeMemory(pFilename);


                status.errorCode = (int)errorCode;

                // Extract managed response data
                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    // fileDescriptor is built only on success. Its identifier is what
                    // svcGetFileStatus and svcCancelSendFile later pass to the core.
                    identifier = Marshal.PtrToStringAnsi(responseIdentifier);
                    fileDescriptor = new svcFileDescription(identifier,
                                                            filename,
                                                            (uint)(fileNameInfo.Length / 1024));

                    NativeMethods.CamFreeIdentifierCs(responseIdentifier);
                }


                return status;


            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcSendFileAsync exception: " + e.Message);
                throw;
            }
        }

        public svcCallStatus svcCancelSendFile(string applicationHandle, svcFileDescription info, out svcFileStatusInfo returnInfo)
        {

            try
            {
                // Cancels a file transfer named by info.identifier and returns its state,
                // converted from the native status block, which is freed after copying.
                svcCallStatus status = new svcCallStatus();
                returnInfo = null;

                if (info == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_FILE;
                    status.details = "FileDescription object is null";
                    return status;
                }

                IntPtr nativeInfo = new IntPtr();

                // Make request
                CpcpError errorCode =
                    NativeMethods.CamCancelSendFileCs(
                    applicationHandle, info.identifier, out nativeInfo);


                // A failed call or a null info pointer returns early with returnInfo null.
                if (errorCode != CpcpError.CPCP_SUCCESS || nativeInfo == IntPtr.Zero)
                {
                    status.errorCode = (int)errorCode;
                    status.details = "svcCancelSendFile failed";
                    return status;
                }

                NativeMethods.Cpcp_FileStatusInfo_t transferInfo =
                       (NativeMethods.Cpcp_FileStatusInfo_t)Marshal.PtrToStructure(
                       nativeInfo, typeof(NativeMethods.Cpcp_FileStatusInfo_t));

                // The filename comes from the core's status block, not from the caller's info, and
                // is decoded as UTF-8.
                string filename = CopyToManaged(transferInfo.filename);

                returnInfo = new svcFileStatusInfo();
                returnInfo.info = new svcFileDescription(transferInfo.identifier,
                                                         filename,
                                                         transferInfo.filesize);
                returnInfo.kBytesTransferred = transferInfo.kBytesTransferred;

                returnInfo.status = (int)transferInfo.status;

                status.errorCode = 0;

                // Free the response memory
                NativeMethods.CamFreeFileStatusInfoCs(nativeInfo);
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcCancelSendFile exception: " + e.Message);
                throw;
            }

        }

        public svcCallStatus svcGetFileStatus(string applicationHandle, svcFileDescription info, out svcFileStatusInfo returnInfo)
        {

            try
            {
                // Same flow as svcCancelSendFile but only reads progress: kBytesTransferred
                // against filesize, both counted in kilobytes.
                svcCallStatus status = new svcCallStatus();
                returnInfo = null;

                if (info == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_FILE;
                    status.details = "info is null";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }

                IntPtr nativeInfo = new IntPtr();

                // Make request
                CpcpError errorCode =
                    NativeMethods.CamGetFileStatusCs(
                                    applicationHandle, info.identifier, out nativeInfo);

                // A null info pointer is treated as failure even when the core reports success.
                if (errorCode != CpcpError.CPCP_SUCCESS || nativeInfo == IntPtr.Zero)
                {
                    status.errorCode = (int)errorCode;
                    status.details =  "svcGetFileStatus failed";
                    return status;
                }

                NativeMethods.Cpcp_FileStatusInfo_t transferInfo =
                       (NativeMethods.Cpcp_FileStatusInfo_t)Marshal.PtrToStructure(nativeInfo, typeof(NativeMethods.Cpcp_FileStatusInfo_t));

                string filename = CopyToManaged(transferInfo.filename);

                returnInfo = new svcFileStatusInfo();
                returnInfo.info = new svcFileDescription(transferInfo.identifier,
                                                         filename,
                                                         transferInfo.filesize);
                returnInfo.kBytesTransferred = transferInfo.kBytesTransferred;

                returnInfo.status = (int)transferInfo.status;

                // Free the response memory
                NativeMethods.CamFreeFileStatusInfoCs(nativeInfo);
                status.errorCode = 0;
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetFileStatus exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcGetApplicationList
        //
        // Retrieves the list of apps that a device has registered
        public svcCallStatus svcGetApplicationList(string applicationHandle,
                                                      string destinationHandle,
                                                      string applicationType,
                                                      out svcApplicationDescription[] applicationList)
        {
            
            try
            {


                // Lists applications registered on a remote device, optionally filtered by
                // applicationType; unlike the filters in svcFindApplicationByUrl, that filter is
                // passed as a managed string.
                svcCallStatus status = new svcCallStatus();
                applicationList = null;


                if (destinationHandle == null)
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is null";
                }
                if (!ApiChecks.IsGuid(destinationHandle))
                {
                    status.errorCode = (int)CpcpError.CPCP_BAD_UNIQUE_ID;
                    status.details = "destinationHandle is not a proper UUID string";
                }

                if (status.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return status;
                }

                CpcpError errorCode;
                IntPtr nativeApplicationList = new IntPtr();
                Int32 numFoundApplication = 0;



                // The handle must pass ApiChecks.IsGuid before this call is made; the outputs are
                // an array pointer and its element count.
                errorCode = NativeMethods.CamGetApplicationListCs(
                                 applicationHandle, destinationHandle, applicationType,
                                 out nativeApplicationList, out numFoundApplication);

                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    // Walks the returned array the same way svcFindApplicationByUrl does. A null
                    // list on success gives an empty array.
                    if (nativeApplicationList != IntPtr.Zero)
                    {
                        applicationList = new svcApplicationDescription[numFoundApplication];

                        NativeMethods.Cpcp_ApplicationDescription_t nativeApplication = new NativeMethods.Cpcp_ApplicationDescription_t();
                        IntPtr nextItem = nativeApplicationList;
                        for (int i = 0; i < numFoundApplication; i++)
                        {
                            Marshal.PtrToStructure(nextItem, nativeApplication);

                            string name = CopyToManaged(nativeApplication.name);
                            string types = CopyToManaged(nativeApplication.types);
                            string version = CopyToManaged(nativeApplication.version);
                            
                            applicationList[i] = new svcApplicationDescription(name, types, nativeApplication.handle, version);

                            int offset = Marshal.SizeOf(nativeApplication);
                            nextItem = nextItem + offset;
                        }
                    
                        NativeMethods.CamFreeApplicationListCs(nativeApplicationList, numFoundApplication);

                    }
                    else
                    {
                        applicationList = new svcApplicationDescription[0];
                    }
                }
                else
                {
                    status.errorCode = (int)errorCode;
                }



                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetApplicationList exception: " + e.Message);
                throw;
            }
        }
        
        //
        // METHOD: svcNotifyDebugMessageLoggingChange
        //
        // Changes debug settings
        public void svcNotifyDebugMessageLoggingChange(bool Enable, string filePathName, bool overwrite)
        {
            try
            {

                // Switches the core's debug log at run time. Unlike Initialize, a failing
                // CamEnableDebugLogCs call throws and is then logged by the catch, so the client
                // sees a fault.
                CpcpError errorCode;
                int overwriteFileFlag;

                // true maps to 1 and false to 0. When logging is disabled, the path and flag are
                // ignored and zeros are sent.
                if (overwrite)
                    overwriteFileFlag = 1;
                else
                    overwriteFileFlag = 0;


                if (Enable)
                {
                    IntPtr pathfilename = Marshal.StringToCoTaskMemUni(filePathName);
                    errorCode = NativeMethods.CamEnableDebugLogCs(1, pathfilename, overwriteFileFlag);
                    Marshal.FreeCoTaskMem(pathfilename);
                                     
                }
                else
                    errorCode = NativeMethods.CamEnableDebugLogCs(0, IntPtr.Zero, 0);

                if (errorCode != CpcpError.CPCP_SUCCESS)
                    throw new Exception("CamEnableDebugLogCs call failed");
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcNotifyDebugMessageLoggingChange exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcGetDeviceHandle
        //
        // Accessor of m_deviceHandle
        public string svcGetDeviceHandle()
        {
            // Returns null before a successful Initialize and after svcInitiateShutdown.
            return m_deviceHandle;
        }

        //
        // METHOD: svcDisconnect
        //
        // Removes the calling application and deinitializes its handle
        public void svcDisconnect(string applicationHandle)
        {
            // Removes the caller's entry by matching its callback proxy against the stored ones,
            // then deinitializes the handle the caller names; the two are not compared with each
            // other.
            try
            {

                // Remove client context info
                ICpcpCallbacks_Version_1_0_0 context = OperationContext.Current.GetCallbackChannel<ICpcpCallbacks_Version_1_0_0>();
                
                ContextRemoveInfo(context);
                NativeMethods.CamDeinitializeCs(applicationHandle);
                
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcDisconnect exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: svcInitiateShutdown
        //
        // Initiates graceful shutdown
        public void svcInitiateShutdown()
        {
            // Notifies every registered client, each inside its own try so one failing client does
            // not stop the rest. Then, in finally, it deinitializes the device registration,
            // clears m_deviceHandle and releases the semaphore, even if notification threw.
            try
            {
             
                // signal applications to shut down
                lock (clientContextList)
                {
                    // Send a message to all attached applications
                    foreach (clientContext c in clientContextList)
                    {
                        try
                        {
                            // appNotifyShutdown runs while the list lock is held, so registration
                            // and callback routing wait for as long as each of these calls takes.
                            c.callbackContext.appNotifyShutdown();
                        }
                        catch (Exception e)
                        {
                            CpcpDevice.WriteLogEntry("svcInitiateShutdown exception: " + e.Message);
                        }
                    }
                }




            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcInitiateShutdown exception: " + e.Message);
            }
            finally
            {
                // do not wait for applications to return
                NativeMethods.CamDeinitializeCs(m_deviceHandle);
                m_deviceHandle = null;

                // Raising the count back to 1 lets the next service instance's constructor take it
                // with WaitOne(0).
                mGlobalSemaphore.Release();
            }

        }

        //
        // METHOD: svcCheckCompatibility
        //
        // Compares the current version number to the specified version number.
        public bool svcCheckCompatibility(string clientVersion)
        {
            // Compares only the major and minor parts. With the service at 1.5, client 2.0 is
            // rejected, 0.9, 1.3 and 1.5 are accepted, and 1.7 is rejected. A string Version
            // cannot parse, such as a single number or null, throws; it is logged with both
            // strings and rethrown.
            try
            {
                // Convert strings into version objects
                Version client = new Version(clientVersion);
                Version current = new Version(m_currentVersionNumber);

                // If the client's major version is larger, the client cannot run with the present service
                if (client.Major > current.Major)
                {
                    return false;
                }

                // If the client's major version is smaller, all minor revisions are compatible
                if (client.Major < current.Major)
                {
                    return true;
                }

                // If the client's minor version is smaller, the client can use all the features of the current service
                if (client.Minor <= current.Minor)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                CpcpDevice.WriteLogEntry("Invalid version number string. Client: " + clientVersion + " Service: " + m_currentVersionNumber);
                throw;
            }
        }

        //
        // METHOD: svcGetCommChannels
        //
        // Returns list of Comm channels
        public svcCallStatus svcGetCommChannels(string applicationHandle, int ChannelType, bool applicationChannelsOnly, out svcCommChannelDescription[] ChannelList)
        {
                     
            // Online version of this call
            svcCallStatus status = new svcCallStatus();
            // Lists the core's comm channels of a given type, optionally only those of this
            // application, and copies each native description into svcCommChannelDescription.
            CpcpError errorCode = CpcpError.CPCP_SUCCESS;
            CpcpDevice.WriteLogEntry("svcGetCommChannels: Start");


            ChannelList = null;

            try
            {
                IntPtr nativeChannelList;
                int nativeNumFoundComm;

                // The channel type from the client is cast straight to the core's selection enum;
                // the outputs are the array pointer and its element count.
                errorCode = NativeMethods.CamGetCommChannelsCs(
                                applicationHandle, (CommChannelSelectionType)ChannelType, applicationChannelsOnly,
                                out nativeChannelList, out nativeNumFoundComm);

                // On success a null list gives an empty array. On failure ChannelList stays null
                // and only the error code is set.
                if (errorCode == CpcpError.CPCP_SUCCESS)
                {
                    if (nativeChannelList != IntPtr.Zero)
                    {
                       // convert channel list pointer to something we can copy from

                        // create an array in the response structure to hold the number of channels returned
                        ChannelList = new svcCommChannelDescription[nativeNumFoundComm];

                        // will hold channel structure from core CPCP
                        NativeMethods.Cpcp_CommChannelDescription_t currentFoundChannel = new NativeMethods.Cpcp_CommChannelDescription_t();

                        // points to current channel
                        IntPtr nextItem = nativeChannelList;

                        // for each channel in the list
                        for (int i=0; i < nativeNumFoundComm; i++)
                        {
                            // get the data at the address, and send it to currentFoundChannel structure
                            currentFoundChannel = (NativeMethods.Cpcp_CommChannelDescription_t)Marshal.PtrToStructure(nextItem, typeof(NativeMethods.Cpcp_CommChannelDescription_t));

                            // Update the counter of CommChannelDescription
                            ChannelList[i] = new svcCommChannelDescription();

                            // fill in the type
                            ChannelList[i].type = (int)currentFoundChannel.type;

                            // fill in the identifier
                            ChannelList[i].identifier = currentFoundChannel.identifier;

                            // fill in the name string
                            ChannelList[i].name = "";
                            // The native name is parsed into a GUID and looked up among the local
                            // network interfaces so the friendly interface name can be shown. When
                            // either step fails, the name stays the empty string set above.
                            System.Guid guid;
                            bool validGuid = CommChannelUtilities.GetGuidFromDeviceName(currentFoundChannel.name, out guid);

                            if (validGuid)
                            {
                                NetworkInterface iFace = CommChannelUtilities.GetInterfaceById(guid);
                                if (iFace != null)
                                {
                                    ChannelList[i].name = iFace.Name;
                                }
                            }

                            // fill in the preferredState
                            ChannelList[i].state = (int)currentFoundChannel.state;

                            // The configuration values are copied directly from the marshalled
                            // structure, which already holds them as managed fields.
                            ChannelList[i].configuration = new svcCommChannelConfiguration();

                            // Fill in IPV4 address
                            ChannelList[i].configuration.ipV4address =
                                currentFoundChannel.configuration.ipV4addr;

                            // Fill in IPV6 address
                            ChannelList[i].configuration.ipV6address =
                                currentFoundChannel.configuration.ipV6addr;

                            // Fill in port
                            ChannelList[i].configuration.port =
                                currentFoundChannel.configuration.port;
                            ChannelList[i].configuration.ssid =
                                currentFoundChannel.configuration.ssid;
                            
                            // Fill in destinationName
                            ChannelList[i].configuration.domainName =
                                currentFoundChannel.configuration.domainName;

                            // move to the next channel in the list
                            nextItem = nextItem + Marshal.SizeOf(currentFoundChannel);
                          }

                        // free the channel list, channel properties and CpcpCommChannelDescription_t
                        NativeMethods.CamFreeCommChannelListCs(nativeChannelList, nativeNumFoundComm);
                    }
                    else
                    {
                        ChannelList = new svcCommChannelDescription[0];
                    }
                }
                else
                {
                    status.errorCode = (int)errorCode;
                }
                CpcpDevice.WriteLogEntry("svcGetCommChannels: End");
                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcGetCommChannels exception: " + e.Message);
                throw;
            }
        
        }

        //
        // METHOD: svcSetCommChannel
        //
        // Enables/Disables a specified comm channel
        public svcCallStatus svcSetCommChannel(string applicationHandle, string channelIdentifier, bool enable)
        {

            // Turns a channel on or off by identifier, sending 1 or 0. On success status keeps its
            // default values.
            svcCallStatus status = new svcCallStatus();
            CpcpError errorCode = CpcpError.CPCP_SUCCESS;

            try
            {
                    // The identifier string goes to the core unchanged; no validation happens on
                    // this side.
                    errorCode = NativeMethods.CamSetCommChannelCs(
                                                   applicationHandle, channelIdentifier, (enable ? 1 : 0));
                
                if (errorCode != CpcpError.CPCP_SUCCESS)
                {
                        status.errorCode = (int)errorCode;
                }

                return status;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("svcSetCommChannel exception: " + e.Message);
                throw;
            }
        }


        // internal support

        //
        // METHOD: RetrieveApplicationMetadataCInterface
        //
        // This is the native callback for device sdk's retrieve application callback
        // It will update nativeApplicationMetadata with the devices's own metadata
        private CpcpError RetrieveApplicationMetadataCInterface(
            IntPtr applicationMetadata, string applicationHandle)
        {
            // Called by the core when it needs a registered client's application metadata. The
            // client is found by applicationHandle; with no match, the result is CPCP_FAILURE. The
            // client's own status code is the result, unless the client succeeds with data; then
            // the copy into the core's buffer decides it.
            try
            {
                CpcpError rv = CpcpError.CPCP_FAILURE;
                
                NativeMethods.Cpcp_ApplicationMetadata_t nativeAppMetadataStruct = new NativeMethods.Cpcp_ApplicationMetadata_t();
                
                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);
                
                

                if (context != null)
                {
                    
                    svcApplicationMetadata appCBValues;
                    svcCallStatus retCode = context.appRetrieveApplicationMetadata(out appCBValues);
                    rv = (CpcpError)retCode.errorCode;


                    if (rv == CpcpError.CPCP_SUCCESS && appCBValues != null)
                    {
                        // Only these eight fields are filled. name, types and version are left at
                        // their defaults in the structure handed on.
                        nativeAppMetadataStruct.handle = CopyToNative(appCBValues.handle);
                        nativeAppMetadataStruct.description = CopyToNative(appCBValues.description);
                        nativeAppMetadataStruct.publisher = CopyToNative(appCBValues.publisher);
                        nativeAppMetadataStruct.publisherUrl = CopyToNative(appCBValues.publisherUrl);
                        nativeAppMetadataStruct.productUrl = CopyToNative(appCBValues.productUrl);

                        nativeAppMetadataStruct.customDeviceName = CopyToNative(appCBValues.customDeviceName);
                        nativeAppMetadataStruct.customLocation = CopyToNative(appCBValues.customLocation);
                        nativeAppMetadataStruct.customMetadata = CopyToNative(appCBValues.customMetadata);


                        // The temporary UTF-8 strings are freed right after this call, whatever it
                        // returns.
                        rv = NativeMethods.CamAllocAndCopyApplicationMetadataFieldsCs(applicationMetadata, nativeAppMetadataStruct);

                        // Free the native names
                        // Free the native value names
                        FreeNativeMemory(nativeAppMetadataStruct.handle);
                        FreeNativeMemory(nativeAppMetadataStruct.description);
                        FreeNativeMemory(nativeAppMetadataStruct.publisher);
                        FreeNativeMemory(nativeAppMetadataStruct.publisherUrl);
                        FreeNativeMemory(nativeAppMetadataStruct.productUrl );
                        FreeNativeMemory(nativeAppMetadataStruct.customDeviceName);
                        FreeNativeMemory(nativeAppMetadataStruct.customLocation);
                        FreeNativeMemory(nativeAppMetadataStruct.customMetadata);
                    }
                }

                return rv;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("RetrieveApplicationMetadataCInterface exception:" + e.Message);
                // An exception is logged and turned into CPCP_FAILURE instead of propagating into
                // the native caller.
                return CpcpError.CPCP_FAILURE;
            }
        }

        //
        // METHOD: RetrieveDeviceMetadataCInterface
        //
        // This is the native callback for device sdk's retrieve metadata callback
        // It will update nativeDeviceMetadata with the devices's own metadata
        private CpcpError RetrieveDeviceMetadataCInterface(IntPtr deviceMetadata, string applicationHandle)
        {
            // Builds this device's own metadata for the core in three layers. First come the
            // values read by OSMetadataValues. Then any non-empty value from the host's
            // retrieveDeviceMetadataCallback replaces them. Finally defaultDeviceName is used if
            // the name is still empty.
            CpcpError rv = CpcpError.CPCP_SUCCESS;
            
            try
            {

                NativeMethods.Cpcp_DeviceMetadata_t nativeDeviceMetadataStruct =
                     new NativeMethods.Cpcp_DeviceMetadata_t();

                //callback mandatory retrieveDeviceMetaDataCB
                ProvidedDeviceMetadata mdCBValues;

                if ((deviceCallbacks != null) && (deviceCallbacks.retrieveDeviceMetadataCallback != null))
                {
                    try
                    {

                        // An exception from the host callback ends the request with
                        // CPCP_APPLICATION_ERROR before anything is allocated.
                        mdCBValues = deviceCallbacks.retrieveDeviceMetadataCallback();
                    }
                    catch(Exception)
                    {
                         return  CpcpError.CPCP_APPLICATION_ERROR;
                       
                    }
                    
                    
                }
                else
                {
                    // no device callback provided, start with empty metadata
                    mdCBValues = new ProvidedDeviceMetadata();
                }


                OSMetadataValues osMetadata;
                string deviceName = null;
                string osName = null;
                string osVersion = null;
                string manufacturer = null;
                string manufacturerUrl = null;
                string modelName = null;
                string modelNumber = null;
                string modelUrl = null;
                string presentationUrl = null;
                string firmwareVersion = null;
                string serialNumber = null;
                string location = null;
                string geoLocation = null;

                //First get the OS value
                osMetadata = new OSMetadataValues();


                if (osMetadata != null)
                {
                    deviceName = osMetadata.deviceName;
                    manufacturer = osMetadata.manufacturer;
                    modelName = osMetadata.modelName;
                    modelNumber = osMetadata.modelNumber;
                    firmwareVersion = osMetadata.firmwareVersion;
                    geoLocation = osMetadata.geoLocation;
                    osName = osMetadata.osName;
                    osVersion = osMetadata.osVersion;

                }
                //Check to see what callback returned and overwrite OSMetadataValues declared above 
                //that return null or empty values for device properties
                if (!string.IsNullOrEmpty(mdCBValues.name))
                {
                    // Worked case: the OS gives modelName M1 and the callback gives an empty
                    // modelName, so M1 is kept; if the callback gives M2, M2 replaces it.
                    // manufacturerUrl, modelUrl, presentationUrl, serialNumber and location come
                    // only from the callback.
                    deviceName = mdCBValues.name;
                }
                if (!string.IsNullOrEmpty(mdCBValues.osName))
                {
                    osName = mdCBValues.osName;
                }
                if (!string.IsNullOrEmpty(mdCBValues.osVersion))
                {
                    osVersion = mdCBValues.osVersion;
                }
                if (!string.IsNullOrEmpty(mdCBValues.manufacturer))
                {
                    manufacturer = mdCBValues.manufacturer;
                }
                if (!string.IsNullOrEmpty(mdCBValues.manufacturerUrl))
                {
                    manufacturerUrl = mdCBValues.manufacturerUrl;
                }
                if (!string.IsNullOrEmpty(mdCBValues.modelName))
                {
                    modelName = mdCBValues.modelName;
                }
                if (!string.IsNullOrEmpty(mdCBValues.modelNumber))
                {
                    modelNumber = mdCBValues.modelNumber;
                }
                if (!string.IsNullOrEmpty(mdCBValues.modelUrl))
                {
                    modelUrl = mdCBValues.modelUrl;
                }
                if (!string.IsNullOrEmpty(mdCBValues.presentationUrl))
                {
                    presentationUrl = mdCBValues.presentationUrl;
                }
                if (!string.IsNullOrEmpty(mdCBValues.firmwareVersion))
                {
                    firmwareVersion = mdCBValues.firmwareVersion;
                   
                }
                if (!string.IsNullOrEmpty(mdCBValues.serialNumber))
                {
                    serialNumber = mdCBValues.serialNumber;
                   
                }
                if (!string.IsNullOrEmpty(mdCBValues.location))
                {
                    location = mdCBValues.location;
                    
                }
                if (!string.IsNullOrEmpty(mdCBValues.geoLocation))
                {
                    geoLocation = mdCBValues.geoLocation;
                }

                // At last though, if the application also returned nothing for device name,
                //  then set a default name of our own
                if (string.IsNullOrEmpty(deviceName))
                {
                    // Applied last, so the default appears only when both the OS value and the
                    // callback's name are null or empty.
                    deviceName = defaultDeviceName;
                }

                // These channel string pointers are cleared explicitly; this method fills no
                // channel data.
                nativeDeviceMetadataStruct.commChannel.properties.enet.fqdn = IntPtr.Zero;
                nativeDeviceMetadataStruct.commChannel.properties.wifi.ssid = IntPtr.Zero;
                nativeDeviceMetadataStruct.commChannel.properties.wifi.fqdn = IntPtr.Zero;

                // Allocate native strings for all needed fields
                nativeDeviceMetadataStruct.name = CopyToNative(deviceName);

                // The types always come from the m_deviceTypes stored by Initialize, never from
                // the host callback.
                nativeDeviceMetadataStruct.types = CopyToNative(m_deviceTypes);

                nativeDeviceMetadataStruct.osName = CopyToNative(osName);
                nativeDeviceMetadataStruct.osVersion = CopyToNative(osVersion);

                // Device model
                nativeDeviceMetadataStruct.deviceModel.manufacturer = CopyToNative(manufacturer);
                nativeDeviceMetadataStruct.deviceModel.manufacturerUrl = CopyToNative(manufacturerUrl);
                nativeDeviceMetadataStruct.deviceModel.modelName = CopyToNative(modelName);
                nativeDeviceMetadataStruct.deviceModel.modelNumber = CopyToNative(modelNumber);
                nativeDeviceMetadataStruct.deviceModel.modelUrl = CopyToNative(modelUrl);
                nativeDeviceMetadataStruct.deviceModel.presentationUrl = CopyToNative(presentationUrl);

                // Other fields
                nativeDeviceMetadataStruct.firmwareVersion = CopyToNative(firmwareVersion);
                nativeDeviceMetadataStruct.serialNumber = CopyToNative(serialNumber);
                nativeDeviceMetadataStruct.location = CopyToNative(location);
                nativeDeviceMetadataStruct.geoLocation = CopyToNative(geoLocation);


                // Copy the device metadata into the returned buffer
                CpcpError returnCode = NativeMethods.CamAllocAndCopyDeviceMetadataFieldsCs(deviceMetadata, nativeDeviceMetadataStruct);

                // Any non-success from the copy is reported as the generic CPCP_FAILURE, and the
                // temporary strings are freed in both cases.
                if (returnCode != CpcpError.CPCP_SUCCESS)
                {
                    rv =  CpcpError.CPCP_FAILURE;
                }

                // Free the Device Sdk name strings
                FreeNativeMemory(nativeDeviceMetadataStruct.name);

                FreeNativeMemory(nativeDeviceMetadataStruct.types);

                FreeNativeMemory(nativeDeviceMetadataStruct.osName);
                FreeNativeMemory(nativeDeviceMetadataStruct.osVersion);

                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.manufacturer);
                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.manufacturerUrl);
                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.modelName);
                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.modelNumber);
                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.modelUrl);
                FreeNativeMemory(nativeDeviceMetadataStruct.deviceModel.presentationUrl);

                FreeNativeMemory(nativeDeviceMetadataStruct.firmwareVersion);
                FreeNativeMemory(nativeDeviceMetadataStruct.serialNumber);
                FreeNativeMemory(nativeDeviceMetadataStruct.location);
                FreeNativeMemory(nativeDeviceMetadataStruct.geoLocation);

                return rv;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("RetrieveDeviceMetadataCInterface exception:" + e.Message);
                rv =  CpcpError.CPCP_FAILURE;
            }

            // Reached only through the catch; the try returns directly.
            return rv;
        }



        //
        // METHOD: FoundDeviceCInterface
        //
        // This is the native callback for Device SDK's found device callback
        private CpcpError FoundDeviceCInterface(
            IntPtr deviceTypes, Int32 metadataVersion,
            string deviceHandle, IntPtr camIdentifier, Int32 status, string applicationHandle)
        {

            // Forwards a found-device event to the client named by applicationHandle. A null
            // deviceHandle gives a null device, and a null camIdentifier gives a null identifier,
            // so the client can receive a status without a device. With no matching client, the
            // event is dropped and success is still returned.
            CpcpError rv = CpcpError.CPCP_SUCCESS;

            try
            {
                // The device types are decoded before the client lookup, so a decoding exception
                // becomes CPCP_FAILURE even when no client matches.
                string managedDeviceTypes = CopyToManaged(deviceTypes);
                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {
                    svcDeviceDescription device = null;
                    string foundIdentifier = null;

                    if (deviceHandle != null)
                    {
                        device = new svcDeviceDescription();
                        device.deviceHandle = deviceHandle;
                        device.deviceTypes = managedDeviceTypes;
                        device.metadataVersion = metadataVersion;
                    }
                    if (camIdentifier != IntPtr.Zero)
                    {
                        foundIdentifier = Marshal.PtrToStringAnsi(camIdentifier);

                    }
                    context.appFindDeviceCallback(device, status, foundIdentifier);
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("FoundDeviceCInterface exception:" + e.Message);
                rv = CpcpError.CPCP_FAILURE;
            }

            return rv;
        }

        //
        // METHOD: FoundApplicationCInterface
        //
        // This is the native callback for Device SDK's found Application callback
        private CpcpError FoundApplicationCInterface(
            IntPtr foundName, IntPtr foundType, IntPtr foundVersion,
            string foundHandle, IntPtr camIdentifier, Int32 status, string applicationHandle)
        {

            // Same flow as FoundDeviceCInterface for applications. A null foundHandle gives a null
            // description while the status and identifier are still delivered.
            CpcpError rv = CpcpError.CPCP_SUCCESS;

            try
            {
                // All three strings are decoded before the client lookup; null pointers become
                // null fields in the description.
                string mFoundName = CopyToManaged(foundName);
                string mFoundType = CopyToManaged(foundType);
                string mFoundVersion = CopyToManaged(foundVersion);


                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {
                    svcApplicationDescription foundApplication = null;
                    string foundIdentifier = null;

                    if (foundHandle != null)
                    {
                        foundApplication = new svcApplicationDescription(mFoundName,
                                                                         mFoundType,
                                                                         foundHandle,
                                                                         mFoundVersion);
                    }
                    if (camIdentifier != IntPtr.Zero)
                    {
                        foundIdentifier = Marshal.PtrToStringAnsi(camIdentifier);

                    }

                    context.appFindApplicationCallback(foundApplication, status, foundIdentifier);
                }

            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("FoundApplicationCInterface exception:" + e.Message);
                rv = CpcpError.CPCP_FAILURE;
            }

            return rv;
        }


        //
        // METHOD: ReceiveDataInterface
        //
        // This is the native callback for device sdk's receive data callback
        // It will allocate a resposne buffer
        private CpcpError ReceiveDataCInterface(
        IntPtr pMetadata,
        IntPtr receiveBuffer, Int32 receiveBufferLength,
        string senderHandle, ref IntPtr responseBuffer,
        IntPtr responseBufferLength, string applicationHandle)
        {
            // Values set from the callback
            CpcpError rv;

            // Handles a synchronous incoming payload. It copies the payload into a managed array,
            // asks the client for a reply, and hands the reply to the core through responseBuffer
            // and the Int32 at responseBufferLength. The returned code is the client's own error
            // code.
            byte[] appReceiveBuffer = null;
            byte[] appResponseBuffer = null;

            try
            {
                // A null metadata pointer gives null metadata to the client.
                string mMetadata = CopyToManaged(pMetadata);

                // Marshal parameters into managed buffer
                if (receiveBufferLength != 0)
                {
                    // A zero length leaves appReceiveBuffer null, so the client gets null rather
                    // than an empty array; a length of 5 copies five bytes.
                    appReceiveBuffer = new byte[receiveBufferLength];
                    Marshal.Copy(receiveBuffer, appReceiveBuffer, 0, receiveBufferLength);
                }

                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {
                    svcCallStatus callbackStatus = context.appReceiveDataCallback(senderHandle, mMetadata, appReceiveBuffer, out appResponseBuffer);

                    // Marshal appResponseBuffer into native buffer
                    if (callbackStatus.errorCode == (int)CpcpError.CPCP_SUCCESS)
                    {
                        if (appResponseBuffer != null)
                        {
                            // The reply is staged in a CoTaskMem block, copied by
                            // CamAllocAndCopyBufferCs into responseBuffer, and the staging block
                            // is then freed.
                            IntPtr appResponseBufferPointer = Marshal.AllocCoTaskMem(appResponseBuffer.Length);
                            Marshal.Copy(appResponseBuffer, 0, appResponseBufferPointer, appResponseBuffer.Length);

                            rv = NativeMethods.CamAllocAndCopyBufferCs(ref responseBuffer, appResponseBufferPointer, appResponseBuffer.Length);
                            Marshal.FreeCoTaskMem(appResponseBufferPointer);

                            // The length written is the reply's byte count; for a 20-byte reply
                            // the Int32 at responseBufferLength becomes 20.
                            Marshal.WriteInt32(responseBufferLength, appResponseBuffer.Length);
                        }
                        else
                        {
                            // A successful call without a reply writes length 0 and does not touch
                            // responseBuffer.
                            Marshal.WriteInt32(responseBufferLength, 0);
                        }
                    }

                    rv = (CpcpError)callbackStatus.errorCode;
                }
                else
                {
                    CpcpDevice.WriteLogEntry("ReceiveDataCInterface cbContext is null");
                    // An unknown applicationHandle means no client can answer, so the core gets
                    // CPCP_OPERATION_NOT_SUPPORTED.
                    rv = CpcpError.CPCP_OPERATION_NOT_SUPPORTED;
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ReceiveDataCInterface exception:" + e.Message);
                rv = CpcpError.CPCP_FAILURE;
            }

            return rv;
        }

        public CpcpError ReceiveFileStatusCInterface(CpcpError transactionStatus,
                                   IntPtr pFilename, uint filesize,
                                   string identifier, uint kBytesTransferred,
                                   FileStatus status, string applicationHandle)
        {
            // Wraps a receive-side file progress report in svcFileStatusInfo and forwards it with
            // the transaction status. With no matching client, the report is dropped and success
            // is returned.
            try
            {
                string filename = CopyToManaged(pFilename);
                svcFileStatusInfo info = new svcFileStatusInfo();
                info.info = new svcFileDescription(identifier, filename, filesize);
                info.status = (int)status;
                info.kBytesTransferred = kBytesTransferred;

                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                    context.appReceiveFileStatusCallback((int)transactionStatus, info);

                return CpcpError.CPCP_SUCCESS;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ReceiveFileStatusCInterface exception:" + e.Message);
                return CpcpError.CPCP_FAILURE;
            }
        }

        private CpcpError SendFileAsyncStatusCInterface(CpcpError transactionStatus,
                                    IntPtr pFilename, uint filesize,
                                    string identifier, uint kBytesTransferred,
                                    FileStatus status, string applicationHandle)
        {
            // Same as ReceiveFileStatusCInterface for the sending side, forwarding the report to
            // appSendFileAsyncStatusCallback.
            try
            {
                string filename = CopyToManaged(pFilename);
                svcFileStatusInfo info = new svcFileStatusInfo();
                info.info = new svcFileDescription(identifier, filename, filesize);
                info.status = (int)status;
                info.kBytesTransferred = kBytesTransferred;

                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                    context.appSendFileAsyncStatusCallback((int)transactionStatus, info);

                return CpcpError.CPCP_SUCCESS;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("SendFileAsyncStatusCInterface exception:" + e.Message);
                return CpcpError.CPCP_FAILURE;
            }
        }

        private CpcpError ReceiveFileCInterface(string senderHandle, // identifies the sender
                                                IntPtr pMetadata, // metadata passed with the file
                                                string identifier, // identifies the current transaction
                                                IntPtr pReceiveFilename, // name of the file being sent
                                                uint filesize, // size in kBytes of the file being sent
                                                IntPtr saveFileInfo, // [out] name of file and path to store the result (NULL to not save)
                                                string applicationHandle)
        {
            // Asks the client whether and where to save an incoming file, then writes its answer
            // into the core's saveFileInfo. Outcomes are checked in this order: client error code,
            // missing answer, refusal, unusable path, and only then success.
            try
            {
                string metadata = CopyToManaged(pMetadata);
                string filename = CopyToManaged(pReceiveFilename);

                // declare these up here ready for the callback
                svcSaveFileInfo retInfo = null;
                svcFileDescription info = new svcFileDescription(identifier, filename, filesize);

   
                // retrieve the callback context 
                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);
                // An unknown applicationHandle is answered with CPCP_OPERATION_NOT_SUPPORTED
                // before the client is asked anything.
                if (context == null)
                {
                    CpcpDevice.WriteLogEntry("ReceiveFileCInterface cbContext is null");
                    return CpcpError.CPCP_OPERATION_NOT_SUPPORTED;
                }

                // make the actual callback
                svcCallStatus retStatus;
                retStatus = context.appReceiveFileCallback(senderHandle, metadata, info, out retInfo);
                // A non-success code from the client is passed through to the core unchanged, and
                // retInfo is ignored.
                if(retStatus.errorCode != (int)CpcpError.CPCP_SUCCESS)
                {
                    return (CpcpError)retStatus.errorCode;
                }
                
                if (retInfo == null)
                {
                    // A success code without an svcSaveFileInfo is reported as
                    // CPCP_APPLICATION_ERROR.
                    return CpcpError.CPCP_APPLICATION_ERROR;
                }

                // client decided not to save the file
                if (retInfo.save == false)
                {
                    // A refusal returns here, so the save field written below is always 1.
                    return CpcpError.CPCP_FILE_TRANSFER_REJECTED;
                }

                try 
                {
                    // client wants to save the file, make sure we can write to it
                    if (File.Exists(retInfo.absolutePath)) 
                    {
                        // if the file exists, make sure we can append to it
                        FileAttributes attr = File.GetAttributes(retInfo.absolutePath);

                        // An existing file only has to be not read-only; it is not opened here.
                        if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            return CpcpError.CPCP_BAD_FILE;
                        }
                    }
                    else
                    {
                        // if the file does not exist, see if we can create it and set permissions correctly
                        FileStream fs = File.Open(retInfo.absolutePath, FileMode.Append, FileAccess.Write, FileShare.None);
                        // A missing file is created empty by opening it for append and closing it
                        // at once. A bad path, missing folder or denied access throws, and the
                        // inner catch turns that into CPCP_BAD_FILE.
                        fs.Close();
                    }

                }
                catch(Exception e)
                {
                    CpcpDevice.WriteLogEntry("ReceiveFileCInterface exception:" + e.Message);
                    return CpcpError.CPCP_BAD_FILE;
                }

                // The core receives the save flag and the UTF-8 absolute path; the temporary path
                // string is freed right after the copy call.
                NativeMethods.Cpcp_SaveFileInfo_t saveInfo = new NativeMethods.Cpcp_SaveFileInfo_t();
                saveInfo.save = (retInfo.save)?1:0;

                IntPtr native_absolutePath = CopyToNative(retInfo.absolutePath);
                saveInfo.absolutePath = native_absolutePath;

                NativeMethods.CamAllocAndCopySaveFileInfoFieldsCs(saveFileInfo, saveInfo);
                FreeNativeMemory(native_absolutePath);

                return CpcpError.CPCP_SUCCESS;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ReceiveFileCInterface exception:" + e.Message);
                return CpcpError.CPCP_FAILURE;
            }
        }

        private CpcpError ReceiveDataAsyncCInterface(
            string identifier,
            IntPtr pMetadata,
            IntPtr receiveBuffer, Int32 receiveBufferLength,
            string senderHandle, ref IntPtr responseBuffer,
            IntPtr responseBufferLength, string applicationHandle)
        {
            try
            {
                // Same flow as ReceiveDataCInterface, with the transaction identifier also passed
                // to the client.
                CpcpError rv = CpcpError.CPCP_SUCCESS;
                byte[] appReceiveBuffer = null;
                byte[] appResponseBuffer = null;
                string mMetadata = CopyToManaged(pMetadata);

                // Marshal parameters into managed buffer
                if (receiveBufferLength != 0)
                {
                    appReceiveBuffer = new byte[receiveBufferLength];
                    Marshal.Copy(receiveBuffer, appReceiveBuffer, 0, receiveBufferLength);
                }

                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {
                    svcCallStatus callbackStatus = context.appReceiveDataAsyncCallback(senderHandle,
                        identifier,
                        mMetadata,
                        appReceiveBuffer,
                        out appResponseBuffer);

                    // Marshal appResponseBuffer into native buffer
                    if (callbackStatus.errorCode == (int)CpcpError.CPCP_SUCCESS)
                    {
                        if (appResponseBuffer != null)
                        {
                            IntPtr appResponseBufferPointer = Marshal.AllocCoTaskMem(appResponseBuffer.Length);
                            Marshal.Copy(appResponseBuffer, 0, appResponseBufferPointer, appResponseBuffer.Length);
                            rv = NativeMethods.CamAllocAndCopyBufferCs(ref responseBuffer, appResponseBufferPointer, appResponseBuffer.Length);
                            Marshal.FreeCoTaskMem(appResponseBufferPointer);
                            Marshal.WriteInt32(responseBufferLength, appResponseBuffer.Length);
                        }
                        else
                        {
                            Marshal.WriteInt32(responseBufferLength, 0);
                        }
                    }

                   rv = (CpcpError)callbackStatus.errorCode;
                }
                else
                {
                    CpcpDevice.WriteLogEntry("ReceiveDataAsyncCInterface cbContext is null");
                    rv = CpcpError.CPCP_OPERATION_NOT_SUPPORTED;
                }

                return rv;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ReceiveDataAsyncCInterface exception:" + e.Message);
                return CpcpError.CPCP_FAILURE;
            }
        }

        private CpcpError ReceiveDataAsyncStatusCInterface(CpcpError transactionStatus,
           string identifier, uint bytesSent, uint bytesReceived, DataStatus status, string applicationHandle)
        {

            // Forwards the progress of an incoming async transfer. Success is returned whether or
            // not a client matched, unless building or sending the report throws.
            CpcpError rv = CpcpError.CPCP_SUCCESS;

            try
            {
                // The status enum is passed to the client as its int value.
                svcDataStatusInfo info = new svcDataStatusInfo(identifier, bytesSent, bytesReceived, (int)status);

                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {
                    context.appReceiveDataAsyncStatusCallback((int)transactionStatus, info);
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ReceiveDataAsyncStatusCInterface exception:" + e.Message);
                rv = CpcpError.CPCP_FAILURE;
            }

            return rv;
        }
        //
        // METHOD: SendDataAsyncStatusCInterface
        //
        // Native callback for send data async 
        private CpcpError SendDataAsyncStatusCInterface(
                                CpcpError transactionStatus, string identifier, 
                                IntPtr responseBuffer, uint responseBufferLength, 
                                uint bytesSent, uint bytesReceived, 
                                DataStatus status, string applicationHandle)
        {

            // Forwards an async send outcome with its reply bytes and transfer counters. With no
            // matching client, nothing is forwarded and success is returned.
            CpcpError rv = CpcpError.CPCP_SUCCESS;
            byte[] appResponseBuffer = null;

            try
            {
                // Marshal response data into appResponseBuffer
                if (responseBufferLength != 0)
                {
                    appResponseBuffer = new byte[responseBufferLength];
                    Marshal.Copy(responseBuffer, appResponseBuffer, 0, (int)responseBufferLength);
                }

                // The reply is copied first: responseBufferLength 8 gives an 8-byte array, and 0
                // gives null.
                svcDataStatusInfo info = new svcDataStatusInfo(identifier, bytesSent, bytesReceived, (int)status);


                ICpcpCallbacks_Version_1_0_0 context = ContextGetInfo(applicationHandle);

                if (context != null)
                {

                    context.appSendDataAsyncStatusCallback((int)transactionStatus, appResponseBuffer, info);
                    rv = CpcpError.CPCP_SUCCESS;
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("SendDataAsyncStatusCInterface exception:" + e.Message);
                rv = CpcpError.CPCP_FAILURE;
            }

            return rv;
        }

        //
        // METHOD: CopyToNative
        //
        // Copies managed string to unmanaged memory 
        private IntPtr CopyToNative(string strItem)
        {

            // Null and empty strings both become IntPtr.Zero, so the core cannot tell them apart,
            // and FreeNativeMemory on the result does nothing.
            if (string.IsNullOrEmpty(strItem))
                return IntPtr.Zero;

            IntPtr pNativeMem;

            try
            {
                // Encodes as UTF-8 and appends one zero byte. "héllo" is 6 bytes in UTF-8, so 7
                // bytes are allocated.
                Byte[] tempBuffer = System.Text.Encoding.UTF8.GetBytes(strItem);
                Byte[] memberBuffer = new byte[tempBuffer.Length + 1];
                tempBuffer.CopyTo(memberBuffer, 0);
                memberBuffer[tempBuffer.Length] = 0; // null terminate

                // The block is CoTaskMem, so it has to be released with FreeNativeMemory or
                // Marshal.FreeCoTaskMem.
                pNativeMem = Marshal.AllocCoTaskMem(memberBuffer.Length);
                Marshal.Copy(memberBuffer, 0, pNativeMem, memberBuffer.Length);
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("CopyToNative exception: " + e.Message);
                throw;
            }


            return pNativeMem;

        }

        //
        // METHOD: FreeNativeMemory
        //
        // Releases unmanaged memory passed in as argument
        private void FreeNativeMemory(IntPtr pNativeMem)
        {
            // Marshal.FreeCoTaskMem does nothing for IntPtr.Zero, so the null pointers
            // CopyToNative returns for empty strings can be passed here.
            try
            {
                Marshal.FreeCoTaskMem(pNativeMem);
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("FreeNativeMemory exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: CopyToManaged
        //
        // Copies unmanaged string to managed memory
        private string CopyToManaged(IntPtr pstrItem)
        {
            // Decodes a UTF-8 string whose byte length comes from CamGetStringLengthCs. A null
            // pointer or a length of 0 gives null rather than an empty string. A length of 6
            // copies six bytes, which decode to "héllo".
            if (pstrItem == IntPtr.Zero)
                return null;

            string strItem = null;

            try
            {
                int iSize = NativeMethods.CamGetStringLengthCs(pstrItem);
                byte[] memberBuffer;

                if (iSize > 0)
                {
                    memberBuffer = new byte[iSize];

                    Marshal.Copy(pstrItem, memberBuffer, 0, iSize);
                    strItem = System.Text.Encoding.UTF8.GetString(memberBuffer);
                }

                return strItem;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("CopyToManaged exception: " + e.Message);
                throw;
            }

        }

        //
        // METHOD: Context Functions
        //
        // The following functions deal with the application context and list of attached applications

        // Creates new callback context and adds to list of currenlty attached applications
        private void ContextAddInfo(clientContext currentContext)
        {
            // Does nothing until Initialize has created the list; duplicate entries are not
            // checked for.
            try
            {
                if (clientContextList != null)
                {
                    lock (clientContextList)
                    {
                        clientContextList.Add(currentContext);
                    }
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ContextAddInfo exception: " + e.Message);
                throw;
            }

        }

        // Removes callback context for runtime use
        private void ContextRemoveInfo(ICpcpCallbacks_Version_1_0_0 cbContext)
        {
            // Removes the first entry whose callback proxy is the same object, compared by
            // reference. The break right after Remove is needed because changing the list during
            // enumeration would make the next MoveNext throw. Remove matches the struct by field
            // values, which finds that same entry.
            try
            {
                if (clientContextList != null)
                {
                    lock (clientContextList)
                    {
                        foreach (clientContext clientContext in clientContextList)
                        {
                            if (clientContext.callbackContext == cbContext)
                            {
                                clientContextList.Remove(clientContext);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ContextRemoveInfo exception: " + e.Message);
                throw;
            }
        }

        // Retrieves callback context from list
        private ICpcpCallbacks_Version_1_0_0 ContextGetInfo(string appHandle)
        {

            // Scans the whole list without stopping, so if two entries share a handle the last one
            // wins; no match, or no list yet, gives null.
            try
            {
                ICpcpCallbacks_Version_1_0_0 retCbContext = null;

                if (clientContextList != null)
                {
                    lock (clientContextList)
                    {
                        foreach (clientContext clientContext in clientContextList)
                        {
                            if (clientContext.appHandle == appHandle)
                            {
                                retCbContext = clientContext.callbackContext;
                            }
                        }
                    }
                }

                return retCbContext;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ContextGetInfo exception: " + e.Message);
                throw;
            }
        }

        private string ContextGetAppHandle(IContextChannel chContext)
        {
            try
            {
                // Same scan keyed by channel reference; ClientCrashed uses it to map the sender
                // channel back to its handle.
                string appHandle = null;

                if (clientContextList != null)
                {
                    lock (clientContextList)
                    {
                        foreach (clientContext clientContext in clientContextList)
                        {
                            if (clientContext.channelContext == chContext)
                            {
                                appHandle = clientContext.appHandle;
                            }
                        }
                    }
                }

                return appHandle;
            }
            catch (Exception e)
            {
                CpcpDevice.WriteLogEntry("ContextGetAppHandle exception: " + e.Message);
                throw;
            }
        }

        //
        // METHOD: ClientCrashed
        //
        // This handles when a client app crashes and doesn't close residual cleanup
        private void ClientCrashed(object sender, EventArgs e)
        {

            // Runs on a client channel's Faulted or Closed event. It maps the channel to its
            // handle and the handle to its callback proxy, removes that entry, then calls
            // CamDeinitializeCs on the handle. Exceptions are logged and rethrown to whoever
            // raised the event.
            try
            {
                IContextChannel chContext = sender as IContextChannel;
                string appHandle = ContextGetAppHandle(chContext);

                ICpcpCallbacks_Version_1_0_0 cbContext = ContextGetInfo(appHandle);

                ContextRemoveInfo(cbContext);
                NativeMethods.CamDeinitializeCs(appHandle);
            }
            catch (Exception ex)
            {
                CpcpDevice.WriteLogEntry("ClientCrashed exception: " + ex.Message);
                throw;
            }

        }

    }
}
