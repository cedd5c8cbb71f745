/*
 * Pairs a save flag with an absolute path string; save defaults to false and absolutePath to null
 * when a message omits them.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcSaveFileInfoNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcSaveFileInfo : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "saveNm")]
		public bool save { get; set; }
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
