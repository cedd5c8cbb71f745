/*
 * Holds a channel's network settings: IPv4 and IPv6 address strings, a port, an SSID and a domain
 * name, with unset strings left null.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcCommChannelConfigurationNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcCommChannelConfiguration : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "ipV4addressNm")]
		public string ipV4address { get; set; }
		[DataMember(Name = "ipV6addressNm")]
		public string ipV6address { get; set; }
		/// <summary>
		/// Signed int here, whereas svcCommChannel carries its port as uint, so copying between the
		/// two needs an explicit conversion.
		/// </summary>
		[DataMember(Name = "portNm")]
		public int port { get; set; }
		[DataMember(Name = "ssidNm")]
		public string ssid { get; set; }
		[DataMember(Name = "domainNameNm")]
		public string domainName { get; set; }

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
