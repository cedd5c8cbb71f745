/*
 * Carries a device's full description as a WCF data contract: naming, operating system and cpcp
 * versions, manufacturer and model details, links, serial number, location, a metadata version and
 * its communication channel. Apart from metadataVersion and the nested svcCommChannelInfo, every
 * member is a free-form string with no validation or default, so consumers must allow for null in
 * any of them.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcDeviceMetadataNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcDeviceMetadata : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "nameNm")]
		public string name { get; set; }
		[DataMember(Name = "typesNm")]
		public string types { get; set; }
		[DataMember(Name = "handleNm")]
		public string handle { get; set; }
		[DataMember(Name = "osNameNm")]
		public string osName { get; set; }
		[DataMember(Name = "osVersionNm")]
		public string osVersion { get; set; }
		[DataMember(Name = "cpcpVersionNm")]
		public string cpcpVersion { get; set; }
		[DataMember(Name = "manufacturerNm")]
		public string manufacturer { get; set; }
		[DataMember(Name = "manufacturerUrlNm")]
		public string manufacturerUrl { get; set; }
		[DataMember(Name = "modelNameNm")]
		public string modelName { get; set; }
		[DataMember(Name = "modelNumberNm")]
		public string modelNumber { get; set; }
		[DataMember(Name = "modelUrlNm")]
		public string modelUrl { get; set; }
		[DataMember(Name = "presentationUrlNm")]
		public string presentationUrl { get; set; }
		[DataMember(Name = "firmwareVersionNm")]
		public string firmwareVersion { get; set; }
		[DataMember(Name = "serialNumberNm")]
		public string serialNumber { get; set; }
		[DataMember(Name = "locationNm")]
		public string location { get; set; }
		[DataMember(Name = "geoLocationNm")]
		public string geoLocation { get; set; }
		/// <summary>
		/// Defaults to 0 when a message omits it, so a version of 0 cannot be told apart from a
		/// missing value.
		/// </summary>
		[DataMember(Name = "metadataVersionNm")]
		public int metadataVersion { get; set; }
		[DataMember(Name = "commChannelNm")]
		public svcCommChannelInfo commChannel { get; set; }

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
