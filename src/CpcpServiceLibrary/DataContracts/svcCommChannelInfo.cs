/*
 * Summarizes a channel for the wire as a typed kind, an identifier, an address and a name.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcCommChannelInfoNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcCommChannelInfo : IExtensibleDataObject
	{
		/// <summary>
		/// These static integers are not data members and are never serialized; the serialized type
		/// member is a svcCommChannelTypes, and nothing in this class ties the two together.
		/// </summary>
		public static int NONE = -1;
		public static int UNKNOWN = 0;
		public static int ETHERNET = 1;
		public static int WIFI = 2;

		private ExtensionDataObject theData;
		[DataMember(Name = "typeNm")]
		public svcCommChannelTypes type { get; set; }
		[DataMember(Name = "idNm")]
		public string id { get; set; }
		[DataMember(Name = "addrNm")]
		public string addr { get; set; }
		[DataMember(Name = "nameNm")]
		public string name { get; set; }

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
