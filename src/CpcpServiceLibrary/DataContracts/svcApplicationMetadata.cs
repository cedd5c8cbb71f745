/*
 * Holds descriptive metadata for an application (identity, version, publisher and product links,
 * and custom device, location and metadata strings) as a WCF data contract with Nm-suffixed
 * element names. Every member is a plain string with no default, so any absent from a message
 * stays null.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcApplicationMetadataNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcApplicationMetadata
	{
		private ExtensionDataObject theData;
		/// <summary>
		/// The Name values, not the property names, define the wire contract, so a property can be
		/// renamed freely but editing a Name changes what peers must send.
		/// </summary>
		[DataMember(Name = "nameNm")]
		public string name { get; set; }
		[DataMember(Name = "typesNm")]
		public string types { get; set; }
		[DataMember(Name = "versionNm")]
		public string version { get; set; }
		[DataMember(Name = "handleNm")]
		public string handle { get; set; }
		[DataMember(Name = "descriptionNm")]
		public string description { get; set; }
		[DataMember(Name = "publisherNm")]
		public string publisher { get; set; }
		[DataMember(Name = "publisherUrlNm")]
		public string publisherUrl { get; set; }
		[DataMember(Name = "productUrlNm")]
		public string productUrl { get; set; }
		[DataMember(Name = "customDeviceNameNm")]
		public string customDeviceName { get; set; }
		[DataMember(Name = "customLocationNm")]
		public string customLocation { get; set; }
		[DataMember(Name = "customMetadataNm")]
		public string customMetadata { get; set; }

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
