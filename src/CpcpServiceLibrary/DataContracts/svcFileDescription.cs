/*
 * Names a file by identifier, file name and size for exchange over WCF.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcFileDescriptionNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcFileDescription : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "identifierNm")]
		public string identifier { get; set; }
		[DataMember(Name = "filenameNm")]
		public string filename { get; set; }
		/// <summary>
		/// As a uint, filesize tops out at 4,294,967,295 bytes, just under 4 GiB.
		/// </summary>
		[DataMember(Name = "filesizeNm")]
		public uint filesize { get; set; }

		/// <summary>
		/// Sets all three members; deserialized instances bypass it.
		/// </summary>
		public svcFileDescription(string identifier, string filename, uint filesize)
		{
			this.identifier = identifier;
			this.filename = filename;
			this.filesize = filesize;
		}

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
