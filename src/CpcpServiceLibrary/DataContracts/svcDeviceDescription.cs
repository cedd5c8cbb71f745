/*
 * Identifies a device by its type list and handle together with an integer metadata version, the
 * same three values svcDeviceMetadata carries as types, handle and metadataVersion.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcDeviceDescriptionNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcDeviceDescription : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "deviceTypesNm")]
		public string deviceTypes { get; set; }
		[DataMember(Name = "deviceHandleNm")]
		public string deviceHandle { get; set; }
		[DataMember(Name = "metadataVersionNm")]
		public int metadataVersion { get; set; }


		public virtual ExtensionDataObject ExtensionData
		{
			get
			{
				return theData;
			}

			set
			{
				theData = value;
			}
		}
	}
}
