/*
 * Reports transfer counters for one identified data stream: bytes sent, bytes received and an
 * integer status.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
    [DataContract(
		Name = "svcDataStatusInfoNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
    public class svcDataStatusInfo : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "identifierNm")]
		public string identifier { get; set; }
		/// <summary>
		/// The ulong counters hold up to about 1.8e19, so they do not wrap at the 2 or 4 GiB limits
		/// of int or uint.
		/// </summary>
		[DataMember(Name = "bytesSentNm")]
        public ulong bytesSent { get; set; }
		[DataMember(Name = "bytesReceivedNm")]
        public ulong bytesReceived { get; set; }
		[DataMember(Name = "statusNm")]
		public int status { get; set; }

        /// <summary>
        /// Fills all four members at once; received objects bypass it and are populated member by
        /// member from the message.
        /// </summary>
        public svcDataStatusInfo(string identifier, ulong bytesSent, ulong bytesReceived, int status)
        {
            this.identifier = identifier;
            this.bytesSent = bytesSent;
            this.bytesReceived = bytesReceived;
            this.status = status;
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
