/*
 * Declares the P/Invoke surface of the native libCpcp.dll: structs with sequential layout that
 * mirror its C structures, extern entry points called with the Cdecl convention, and delegate
 * types that native code calls back through. A caller fills a Cpcp_Init_t with native strings,
 * channel settings and callback delegates and passes it to CamInitializeCs; most other Cam
 * functions then take a handle string as their first argument. Many calls return native memory
 * through out IntPtr parameters, and many of these have a matching CamFree...Cs function that
 * takes the same pointer back. The CamAllocAndCopy...Cs functions take a destination pointer and a
 * struct passed by value.
 */
using System;
using System.Runtime.InteropServices;

namespace CpcpUtilities
{
	// This class is a private implementation of the DLL API.  This class
	// should not be used directly, rather, the CPCP CAM API methods should
	// be used.  The public CpcpApi class uses this class internally to
	// make the API calls.  
	internal class NativeMethods
	{
		/// <summary>
		/// Sequential layout places fields in declaration order, so order and types must match the
		/// native structure exactly; with no CharSet given, the string fields marshal as ANSI
		/// character pointers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_CommChannelConfig_t
		{
			internal string ipV4addr;
			internal string ipV6addr;
			/// <summary>
			/// port is a 32-bit field here, wider than the ushort Port kept on DeviceCommChannel.
			/// </summary>
			internal Int32 port;
			internal string ssid;
			internal string domainName;
			internal Int32 ipV4SubnetPrefix;
			internal Int32 ipV6SubnetPrefix;
		}

		/// <summary>
		/// The configuration struct is embedded inline, not by pointer, so its whole size is part
		/// of this layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_CommChannelDescription_t
		{
			internal CpcpAPI.CommChannelType type;
			internal string identifier;
			internal string name;
			internal CpcpAPI.CommChannelState state;
			internal Cpcp_CommChannelConfig_t configuration;
		}

		/// <summary>
		/// Declared as a class, so an instance marshals as a pointer to the native structure when
		/// passed as a parameter, unlike the structs around it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class Cpcp_ApplicationDescription_t
		{
			// IntPtrs point to comma-separated strings
			internal IntPtr name;
			internal IntPtr types;
			internal IntPtr version;
			/// <summary>
			/// handle is a managed string that the marshaller converts, while the three fields
			/// above stay raw pointers that must be read explicitly.
			/// </summary>
			internal string handle;
		}

		/// <summary>
		/// Every field is a raw pointer, so the marshaller converts nothing; this is the source
		/// argument of CamAllocAndCopyApplicationMetadataFieldsCs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_ApplicationMetadata_t
		{
			// IntPtrs point to comma-separated strings
			internal IntPtr name;
			internal IntPtr types;
			internal IntPtr version;
			internal IntPtr handle;
			internal IntPtr description;
			internal IntPtr publisher;
			internal IntPtr publisherUrl;
			internal IntPtr productUrl;
			internal IntPtr customDeviceName;
			internal IntPtr customLocation;
			internal IntPtr customMetadata;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_DataStatusInfo_t
		{
			internal string identifier;
			/// <summary>
			/// The byte counts are unsigned 32-bit, matching the uint bytesSent and bytesReceived
			/// parameters of ReceiveDataAsyncStatus_f and SendDataAsyncStatus_f.
			/// </summary>
			internal uint bytesSent;
			internal uint bytesReceived;
			internal CpcpAPI.DataStatus status;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_DeviceDescription_t
		{
			// IntPtr points to comma-separated string
			internal IntPtr types;
			internal string handle;
			/// <summary>
			/// Same Int32 metadataVersion that FoundDevice_f receives alongside its deviceTypes
			/// pointer.
			/// </summary>
			internal Int32 metadataVersion;
		}

		/// <summary>
		/// C# structs default to sequential layout, so this lays out like its attributed neighbours
		/// even without the attribute.
		/// </summary>
		internal struct Cpcp_CommChannelInfo_t
		{
			internal CpcpAPI.CommChannelType type;
			/// <summary>
			/// Holds the enet and wifi property blocks inline, right after type.
			/// </summary>
			internal Cpcp_ChannelProperties_t properties;
		}

		/// <summary>
		/// Source argument of CamAllocAndCopyDeviceMetadataFieldsCs; deviceModel and commChannel
		/// are embedded by value, so their fields sit inline in this layout between the pointer
		/// fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_DeviceMetadata_t
		{
			// IntPtrs point to comma-separated strings
			internal IntPtr name;
			internal IntPtr types;
			internal IntPtr handle;
			internal IntPtr osName;
			internal IntPtr osVersion;
			internal IntPtr cpcpVersion;
			internal Cpcp_DeviceModel_t deviceModel;
			internal IntPtr firmwareVersion;
			internal IntPtr serialNumber;
			internal IntPtr location;
			internal IntPtr geoLocation;
			internal Int32 metadataVersion;
			internal Cpcp_CommChannelInfo_t commChannel;
		}

		/// <summary>
		/// All six fields are raw pointers, converted by nothing on the managed side.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_DeviceModel_t
		{
			internal IntPtr manufacturer;
			internal IntPtr manufacturerUrl;
			internal IntPtr modelName;
			internal IntPtr modelNumber;
			internal IntPtr modelUrl;
			internal IntPtr presentationUrl;
		}

		/// <summary>
		/// The same four pointers as Cpcp_WifiProperties_t, in the same order, but without the
		/// leading ssid.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_EnetProperties_t
		{
			internal IntPtr addr;
			internal IntPtr ipV6addr;
			internal IntPtr domainName;
			internal IntPtr fqdn;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_FileStatusInfo_t
		{
			/// <summary>
			/// filename is a raw pointer while identifier is a marshalled string; filesize and
			/// kBytesTransferred are unsigned 32-bit, matching the uint parameters of the file
			/// status delegates.
			/// </summary>
			internal IntPtr filename;
			internal UInt32 filesize;
			internal string identifier;
			internal UInt32 kBytesTransferred;
			internal CpcpAPI.FileStatus status;
		}

		/// <summary>
		/// Passed by value to CamInitializeCs; the four IntPtr fields hold native strings, and
		/// ipAddress, port and channelType carry the same kinds of values as ChannelRange, with
		/// port widened from ushort to int.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_Init_t
		{
			internal IntPtr applicationName;
			internal IntPtr applicationType;
			internal IntPtr applicationVersion;
			internal IntPtr cpcpDeviceTypes;
			internal string ipAddress;
			internal int port;
			internal CpcpAPI.CommChannelSelectionType channelType;
			/// <summary>
			/// Each delegate field marshals as a native function pointer; the marshaller does not
			/// keep the delegate alive, so the managed instance must stay referenced for as long as
			/// native code may call it, or the garbage collector can reclaim it.
			/// </summary>
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal RetrieveApplicationMetadata_f retrieveApplicationMetadataCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal RetrieveDeviceMetadata_f retrieveDeviceMetadataCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal FoundApplication_f foundApplicationCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal FoundDevice_f foundDeviceCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal ReceiveData_f receiveDataCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal ReceiveDataAsync_f receiveDataAsyncCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal ReceiveDataAsyncStatus_f receiveDataAsyncStatusCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal ReceiveFile_f receiveFileCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal ReceiveFileStatus_f receiveFileStatusCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal SendDataAsyncStatus_f sendDataAsyncStatusCB;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal SendFileAsyncStatus_f sendFileAsyncStatusCB;

		}

		/// <summary>
		/// Source argument of CamAllocAndCopySaveFileInfoFieldsCs; save is an int and absolutePath
		/// a native string pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_SaveFileInfo_t
		{
			internal int save;
			internal IntPtr absolutePath;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_WifiProperties_t
		{
			internal IntPtr ssid;
			internal IntPtr addr;
			internal IntPtr ipV6addr;
			internal IntPtr domainName;
			internal IntPtr fqdn;
		}

		/// <summary>
		/// enet and wifi sit back to back, not overlapping, so both occupy space whichever one is
		/// used.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Cpcp_ChannelProperties_t
		{
			internal Cpcp_EnetProperties_t enet;
			internal Cpcp_WifiProperties_t wifi;
		}


		//*******************************
		// CAM function API
		//*******************************

		// Life cycle functions
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamDeinitializeCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle
		);

		/// <summary>
		/// initParams is copied by value; returnedHandle and channelIdentifier come back as native
		/// pointers that the caller reads after checking the returned CpcpError.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamInitializeCs(
			Cpcp_Init_t initParams,
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			out IntPtr returnedHandle,
			out IntPtr channelIdentifier
		);

		/// <summary>
		/// Returns an Int32 rather than a marshalled bool, so callers compare the number itself.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern Int32 CamIsInitializedCs();

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamInformAppStateChangeCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			CpcpAPI.CpcpAppState stateTransition
		);

		// Communication channel management
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetCommChannelsCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			CpcpAPI.CommChannelSelectionType channelType,
			bool applicationOnly,
			out IntPtr commChannelList,
			out Int32 commChannelListSize
		);

		/// <summary>
		/// Takes back the same list pointer and count that CamGetCommChannelsCs returned.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamFreeCommChannelListCs(
			IntPtr commChannelList,
			Int32 commChannelListSize
		);

		/// <summary>
		/// enable is passed as an int, not a bool.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamSetCommChannelCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string identifier,
			int enable
		);

		// Application discovery
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamFindApplicationCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationUrl,
			IntPtr applicationName,
			IntPtr applicationTypes,
			IntPtr deviceTypes,
			Int32 timeout,
			out IntPtr identifier
		);

		/// <summary>
		/// Takes a single identifier pointer, the same type as the out identifier of the find and
		/// send-async calls.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeIdentifierCs(IntPtr identifier);

		/// <summary>
		/// Returns a list pointer and a count, the same pair that CamFreeApplicationListCs takes.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamFindApplicationByUrlCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			IntPtr destinationAddress,
			IntPtr applicationName,
			IntPtr applicationTypes,
			IntPtr deviceTypes,
			out IntPtr applicationList,
			out Int32 applicationListSize
		);

		// Device discovery
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamFindDeviceCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationURL,
			IntPtr deviceTypes,
			Int32 timeout,
			out IntPtr identifier
		);

		/// <summary>
		/// deviceEntity comes back as a raw pointer; CamFreeDeviceDescriptionCs takes a pointer of
		/// this kind by ref.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamFindDeviceByUrlCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationURL,
			IntPtr deviceTypes,
			out IntPtr deviceEntity
		);

		// Data transfer
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamCancelSendDataCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string identifier, 
			out IntPtr dataStatusInfo
		);

		/// <summary>
		/// Takes the responseBuffer pointer of the kind CamSendDataCs returns.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CamFreeSendDataCs(
			IntPtr responseBuffer 
		);

		/// <summary>
		/// dataStatusInfo comes back as a raw pointer; CamFreeDataStatusInfoCs takes a pointer of
		/// this kind.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetSendDataStatusCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string identifier,
			out IntPtr dataStatusInfo
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeDataStatusInfoCs(IntPtr dataStatusInfo);

		/// <summary>
		/// Unlike CamSendDataAsyncCs, this returns the response buffer and its length directly;
		/// metadata and sendBuffer are native pointers prepared by the caller, and the length is
		/// limited to UInt32.MaxValue bytes.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamSendDataCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			IntPtr metadata,
			IntPtr sendBuffer,
			UInt32 sendBufferLength,
			out IntPtr responseBuffer,
			out UInt32 responseBufferLength
		);

		/// <summary>
		/// Returns an identifier instead of a response; SendDataAsyncStatus_f later delivers an
		/// identifier together with a response buffer.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamSendDataAsyncCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			IntPtr metadata,
			IntPtr sendBuffer,
			UInt32 sendBufferLength,
			out IntPtr identifier
		);

		/// <summary>
		/// dest is a native pointer already held by the caller, and src is copied by value into the
		/// call.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamAllocAndCopySaveFileInfoFieldsCs(
			IntPtr dest,
			Cpcp_SaveFileInfo_t src
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamCancelSendFileCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string identifier,
			out IntPtr statusInfo
		);

		/// <summary>
		/// statusInfo comes back as a raw pointer; CamFreeFileStatusInfoCs takes a pointer of this
		/// kind.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetFileStatusCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string identifier,
			out IntPtr statusInfo
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeFileStatusInfoCs(IntPtr fileStatusInfo);

		/// <summary>
		/// blocking is an Int32 flag and filesize an unsigned 32-bit count, so a file above
		/// 4,294,967,295 bytes cannot be described.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamSendFileCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			IntPtr metadata,
			IntPtr filename,
			UInt32 filesize,
			Int32 blocking,
			out IntPtr identifier
		);

		// Configuration and utility
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeApplicationListCs(
			IntPtr applicationList,
			Int32 applicationListSize
		);

		/// <summary>
		/// Returns a list pointer and count that CamFreeApplicationListCs takes back as a pair.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetApplicationListCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			[MarshalAs(UnmanagedType.LPStr)] string applicationType,
			out IntPtr applicationList,
			out Int32 applicationListSize
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamAllocAndCopyApplicationMetadataFieldsCs(
			IntPtr dest,
			Cpcp_ApplicationMetadata_t src
		);

		/// <summary>
		/// [In, Out] ref lets the native side both read and overwrite the caller's pointer
		/// variable.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeApplicationMetadataCs(
			[In, Out] ref IntPtr applicationMetadata
		);

		/// <summary>
		/// applicationMetadata comes back as a raw pointer; CamFreeApplicationMetadataCs takes a
		/// pointer of this kind by ref.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetApplicationMetadataCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			out IntPtr applicationMetadata
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamAllocAndCopyDeviceMetadataFieldsCs(
			IntPtr dest,
			Cpcp_DeviceMetadata_t src
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeDeviceMetadataCs(
			[In, Out] ref IntPtr deviceMetadata
		);

		/// <summary>
		/// deviceMetadata comes back as a raw pointer; CamFreeDeviceMetadataCs takes a pointer of
		/// this kind by ref.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamGetDeviceMetadataCs(
			[MarshalAs(UnmanagedType.LPStr)] string handle,
			[MarshalAs(UnmanagedType.LPStr)] string destinationHandle,
			out IntPtr deviceMetadata
		);

		/// <summary>
		/// dest is by ref so the native side can write the new pointer back; size is an Int32,
		/// limiting a copy to Int32.MaxValue bytes.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamAllocAndCopyBufferCs(
			ref IntPtr dest,
			IntPtr src,
			Int32 size
		);

		/// <summary>
		/// yesNo and mode are Int32 values and filename is a native string pointer supplied by the
		/// caller.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CamEnableDebugLogCs(Int32 yesNo, IntPtr filename, Int32 mode);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamFreeDeviceDescriptionCs(
			[In, Out] ref IntPtr deviceEntity
		);

		/// <summary>
		/// Both values come back as raw native pointers, not as numbers or managed strings.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CamGetCpcpConstantsCs(
			out IntPtr discoveryPort,
			out IntPtr versionNumber
		);

		/// <summary>
		/// Takes a native string pointer and returns its length as int, for reading strings the
		/// marshaller does not convert.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int CamGetStringLengthCs(
			IntPtr pString
		);



		//*******************************
		// CCM function API
		//*******************************
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CcmAddCommChannelCs(
			Int32 type,
			Cpcp_CommChannelConfig_t config,
			[MarshalAs(UnmanagedType.LPStr)] string interfaceName,
			out IntPtr channelDescription
		);

		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CcmFreeCommChannelDescriptionCs(IntPtr channelDescription);

		/// <summary>
		/// newConfig uses the same by-value layout as the config given to CcmAddCommChannelCs.
		/// </summary>
		[DllImport("libCpcp.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern CpcpAPI.CpcpError CcmInformCommChannelChangeCs(
			[MarshalAs(UnmanagedType.LPStr)] string channelIdentifier,
			CpcpAPI.CommStateEvent stateTransition,
			Cpcp_CommChannelConfig_t newConfig
		);


		//*********************************
		// Delegates for native callbacks
		//*********************************
		internal delegate CpcpAPI.CpcpError FoundApplication_f(IntPtr foundName, IntPtr foundType,
			IntPtr foundVersion, string foundHandle, IntPtr identifier, int status, string applicationHandle);

		/// <summary>
		/// Like every callback delegate here, this takes applicationHandle as its last parameter;
		/// deviceTypes stays a raw pointer.
		/// </summary>
		internal delegate CpcpAPI.CpcpError FoundDevice_f(IntPtr deviceTypes, Int32 metadataVersion,
			string deviceHandle, IntPtr identifier, int status, string applicationHandle);

		internal delegate CpcpAPI.CpcpError ReceiveDataAsyncStatus_f(CpcpAPI.CpcpError transactionStatus, 
			string identifier, uint  bytesSent, uint bytesReceived, CpcpAPI.DataStatus status,
			string applicationHandle);

		/// <summary>
		/// responseBuffer is by ref so the handler can return a reply pointer, while
		/// responseBufferLength is a bare pointer, so the handler writes the length through it with
		/// Marshal rather than by assignment.
		/// </summary>
		internal delegate CpcpAPI.CpcpError ReceiveDataAsync_f(string identifier, IntPtr metadata, IntPtr receiveBuffer,
			Int32 receiveBufferLength, string senderHandle, ref IntPtr responseBuffer, IntPtr responseBufferLength,
			string applicationHandle);

		internal delegate CpcpAPI.CpcpError ReceiveData_f(IntPtr metadata, IntPtr receiveBuffer,
			Int32 receiveBufferLength, string senderHandle, ref IntPtr responseBuffer, IntPtr responseBufferLength,
			string applicationHandle);

		internal delegate CpcpAPI.CpcpError ReceiveFileStatus_f(CpcpAPI.CpcpError transactionStatus, 
			IntPtr filename, uint filesize, [MarshalAs(UnmanagedType.LPStr)] string identifier,
			uint kBytesTransferred, CpcpAPI.FileStatus status, string applicationHandle);

		/// <summary>
		/// saveFileInfo is a raw pointer, the same kind of dest that
		/// CamAllocAndCopySaveFileInfoFieldsCs takes.
		/// </summary>
		internal delegate CpcpAPI.CpcpError ReceiveFile_f(string senderHandle, IntPtr metadata, 
			[MarshalAs(UnmanagedType.LPStr)] string identifier, IntPtr receiveFilename,
			uint filesize, IntPtr saveFileInfo, string applicationHandle);

		/// <summary>
		/// applicationMetadata is a raw pointer, the same kind of dest that
		/// CamAllocAndCopyApplicationMetadataFieldsCs takes.
		/// </summary>
		internal delegate CpcpAPI.CpcpError RetrieveApplicationMetadata_f(IntPtr applicationMetadata, string applicationHandle);

		/// <summary>
		/// deviceMetadata is a raw pointer, the same kind of dest that
		/// CamAllocAndCopyDeviceMetadataFieldsCs takes.
		/// </summary>
		internal delegate CpcpAPI.CpcpError RetrieveDeviceMetadata_f(IntPtr deviceMetadata, string applicationHandle);

		/// <summary>
		/// Carries the response buffer and its length together with the transfer counts, so the
		/// result of an asynchronous send arrives here rather than from CamSendDataAsyncCs.
		/// </summary>
		internal delegate CpcpAPI.CpcpError SendDataAsyncStatus_f(CpcpAPI.CpcpError transactionStatus, 
			string identifier, IntPtr responseBuffer, uint responseBufferLength, uint bytesSent,
			uint bytesReceived, CpcpAPI.DataStatus status, string applicationHandle);

		internal delegate CpcpAPI.CpcpError SendFileAsyncStatus_f(CpcpAPI.CpcpError transactionStatus, IntPtr filename,
			uint filesize, string identifier, uint kBytesTransferred, CpcpAPI.FileStatus status,
			string applicationHandle);
	}

}
