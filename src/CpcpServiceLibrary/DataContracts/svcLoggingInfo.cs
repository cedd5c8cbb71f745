/*
 * Pairs a logging on/off flag with an absolute path string; enable defaults to false when a
 * message omits it.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcLoggingInfoNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcLoggingInfo : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "enableNm")]
		public bool enable { get; set; }
		[DataMember(Name = "absolutePathNm")]
		public string absolutePath { get; set; }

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
