namespace CpcpServiceLibrary
{
	/// <summary>
	/// The set of callbacks associated with network-related events in the CPCP standard
	/// These must be used to create a DeviceCallbacks object 
	/// </summary>
	public class DeviceCallbacks
	{
		/// <summary>
		/// Constructor for device callbacks that supplies the required device metadata callback
		/// </summary>
		/// <param name="retrieveDeviceMetadataCallback">Callback to return device metadata for this CAM</param>
		public DeviceCallbacks(RetrieveDeviceMetadataCallback retrieveDeviceMetadataCallback)
		{
			this.retrieveDeviceMetadataCallback = retrieveDeviceMetadataCallback;
		}
		/// <summary>
		/// Public field set only by the constructor, with no null check; callers can replace it
		/// after construction.
		/// </summary>
		public RetrieveDeviceMetadataCallback  retrieveDeviceMetadataCallback;
	}
}
