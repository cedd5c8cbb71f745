/*
 * Reports the outcome of a service call as an integer code plus a text detail.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcCallStatusNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcCallStatus : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "errorCodeNm")]
		public int errorCode { get; set; }

		[DataMember(Name = "detailsNm")]
		public string details { get; set; }

		/// <summary>
		/// Locally built statuses start as code 0 with empty details; deserialized ones skip this
		/// constructor and take the message values.
		/// </summary>
		public svcCallStatus()
		{
			errorCode = 0;
			details = "";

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
