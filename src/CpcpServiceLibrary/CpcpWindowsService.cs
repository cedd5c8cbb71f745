/*
 * Declares version 1.0.0 of a duplex WCF contract between client applications and the service.
 * ICpcpService_Version_1_0_0 holds the calls an application makes into the service and names
 * ICpcpCallbacks_Version_1_0_0 as its callback contract, so the service can call the application
 * back over the same session. Most operations in both directions return an svcCallStatus and hand
 * their real results back through out or ref parameters, which WCF carries in the reply message of
 * the same call. Several operations cover a synchronous and an asynchronous form at once, chosen
 * by a bool argument.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using CpcpUtilities;

namespace CpcpServiceLibrary
{
    /// <summary>
    /// 
    /// note - Do not leave out the Version string as it prevents backwards compatibility.
    /// 
    /// If you need to change the cpcpWCF interface create a new one and increment the version string.
    /// Both the current and and the new interface should be added to this file 
    /// When an upgrade is done leave the old interface in place so that services that 
    /// still use the prior interfaces can still be supported.
    /// 
    /// The Interface is split into two interfaces (Callbacks and General), the Callbacks interface  
    /// is used to call the application, and the General interface used for the other direction 
    /// (back into the Service). 
    /// 
    /// </summary>
    [ServiceContract(
        Name = "CpcpWCFContract",
        Namespace="http://www.vendor.example/cpcpWCF/version_1_0_0"
    )]
    public interface ICpcpCallbacks_Version_1_0_0
    {
        [OperationContract]
        void appFindDeviceCallback(svcDeviceDescription device, int status, string identifier);
        [OperationContract]
        void appFindApplicationCallback(svcApplicationDescription application, int status, string identifier);
        /// <summary>
        /// The application fills responseBuffer before returning, and those bytes travel back to
        /// the service in the reply to this same call.
        /// </summary>
        [OperationContract]
        svcCallStatus appReceiveDataCallback(string senderHandle, string metadata, byte[] receiveBuffer, out byte[] responseBuffer);
        [OperationContract]
        void appReceiveFileStatusCallback(int transactionStatus, svcFileStatusInfo info);
        /// <summary>
        /// The svcSaveFileInfo the application sets here is returned to the service in the reply
        /// along with the status.
        /// </summary>
        [OperationContract]
        svcCallStatus appReceiveFileCallback(string senderHandle, string metadata, svcFileDescription receiveFileInfo, out svcSaveFileInfo saveFileInfo);
        [OperationContract]
        void appSendFileAsyncStatusCallback(int transactionStatus, svcFileStatusInfo info);
        [OperationContract]
        void appSendDataAsyncStatusCallback(int transactionStatus, byte[] responseBuffer, svcDataStatusInfo status);
        /// <summary>
        /// Unlike appReceiveDataCallback, this variant also passes an identifier string ahead of
        /// the metadata.
        /// </summary>
        [OperationContract]
        svcCallStatus appReceiveDataAsyncCallback(string senderHandle, string identifier, string metadata, byte[] receiveBuffer, out byte[] responseBuffer);
        [OperationContract]
        void appReceiveDataAsyncStatusCallback(int transactionStatus, svcDataStatusInfo status);
        [OperationContract]
        svcCallStatus appRetrieveApplicationMetadata(out svcApplicationMetadata applicationMetadata);

        /// <summary>
        /// This is the only one-way operation in either contract: the service sends it and gets no
        /// reply, and no fault comes back if the application fails while handling it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void appNotifyShutdown();
        [OperationContract]
        void appNotifyCommchannelChange(svcCommChannel chanInfo);
    }

    /// <summary>
    /// SessionMode.Required makes WCF reject, when the host opens, any binding that cannot carry a
    /// session, which the duplex callback channel depends on.
    /// </summary>
    [ServiceContract
        (
        Name = "CpcpWCFContract",
        Namespace = "http://www.vendor.example/cpcpWCF/version_1_0_0",
        CallbackContract = typeof(ICpcpCallbacks_Version_1_0_0),
        SessionMode = SessionMode.Required
        )]
    public interface ICpcpService_Version_1_0_0
    {
        /// <summary>
        /// applicationDescription is passed by ref, so any changes the service makes to it are sent
        /// back to the caller.
        /// </summary>
        [OperationContract]
        svcCallStatus svcRegisterApplication(ref svcApplicationDescription applicationDescription, string cpcpDeviceTypes, svcCommChannel preferrredCommChannel, uint callbacksExist);
        /// <summary>
        /// One operation serves both searches: findDevice picks a device or an application search,
        /// async picks the calling style, and the result of either comes back in the svcMultiType.
        /// </summary>
        [OperationContract]
        svcCallStatus svcFindCommon(string localApplicationHandle, bool findDevice, bool async, string destinationAddress, string deviceTypes, string applicationName, string applicationTypes, int timeout, out svcMultiType response);
        [OperationContract]
        svcCallStatus svcGetApplicationList(string applicationHandle, string destinationHandle, string applicationType, out svcApplicationDescription[] applicationList);
        [OperationContract]
        svcCallStatus svcGetDeviceMetadata(string applicationHandle, string destinationHandle, out svcDeviceMetadata remoteDeviceMetadata);
        [OperationContract]
        svcCallStatus svcGetApplicationMetadata(string applicationHandle, string destinationHandle, out svcApplicationMetadata remoteApplicationMetadata);
        /// <summary>
        /// As with svcFindCommon, the async flag selects the calling style and the outcome is
        /// returned in an svcMultiType.
        /// </summary>
        [OperationContract]
        svcCallStatus svcSendDataCommon(string applicationHandle, string destinationHandle, String metadata, byte[] sendBuffer, bool async, out svcMultiType response);
        [OperationContract]
        svcCallStatus svcCancelSendData(string applicationHandle, string identifier, out svcDataStatusInfo dataStatus);
        [OperationContract]
        svcCallStatus svcGetSendDataStatus(string applicationHandle, string identifier, out svcDataStatusInfo dataStatus);
        /// <summary>
        /// The svcFileDescription returned here is the same type that svcCancelSendFile and
        /// svcGetFileStatus take to name a transfer.
        /// </summary>
        [OperationContract]
        svcCallStatus svcSendFileAsync(string applicationHandle, string destinationHandle, string metadata, string filename, out svcFileDescription fileDescriptor);
        [OperationContract]
        svcCallStatus svcCancelSendFile(string applicationHandle, svcFileDescription fileDescriptor, out svcFileStatusInfo returnInfo);
        [OperationContract]
        svcCallStatus svcGetFileStatus(string applicationHandle, svcFileDescription fileDescriptor, out svcFileStatusInfo returnInfo);
        [OperationContract]
        string svcGetDeviceHandle();
        /// <summary>
        /// Although it returns void, this is a request-reply operation, so the caller blocks until
        /// the service has finished handling it.
        /// </summary>
        [OperationContract]
        void svcDisconnect(string applicationHandle);    
    
        [OperationContract]
        void svcNotifyDebugMessageLoggingChange(bool Enable, String filePathName, bool overwrite);
        [OperationContract]
        svcCallStatus svcGetCommChannels(string applicationHandle, int ChannelType, bool applicationChannelsOnly, out svcCommChannelDescription[] ChannelList);
        [OperationContract]
        svcCallStatus svcSetCommChannel(string applicationHandle, string channelIdentifier, bool enable);
        /// <summary>
        /// Returns a plain bool rather than an svcCallStatus.
        /// </summary>
        [OperationContract]
        bool svcCheckCompatibility(string clientVersion);


    } 
}
