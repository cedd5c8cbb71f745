/*
 * Reports the progress of one file transfer by pairing its svcFileDescription with a transferred
 * amount and an integer status.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
    [DataContract(
		Name = "svcFileStatusInfoNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
    public class svcFileStatusInfo : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		/// <summary>
		/// A reference that stays null when the message omits it, so check it before reading its
		/// fields.
		/// </summary>
		[DataMember(Name = "infoNm")]
		public svcFileDescription info { get; set; }
		[DataMember(Name = "kBytesTransferredNm")]
        public ulong kBytesTransferred { get; set; }
		[DataMember(Name = "statusNm")]
		public int status { get; set; }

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
