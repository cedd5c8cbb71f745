/*
 * Describes one channel by type code, identifier, name and state code, and nests its
 * svcCommChannelConfiguration so one message carries both identity and settings.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
    /// <summary>
    /// Peers match the contract and member Name strings literally, so keep them exactly as written
    /// when editing.
    /// </summary>
    [DataContract(
		Name = "svcCommChannelDesriptionNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
    public class svcCommChannelDescription : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		[DataMember(Name = "typeNm")]
		public int type { get; set; }
		[DataMember(Name = "identifierNm")]
		public string identifier { get; set; }
		[DataMember(Name = "nameNm")]
		public string name { get; set; }
		[DataMember(Name = "stateNm")]
		public int state { get; set; }
		[DataMember(Name = "configuationNm")]
        public svcCommChannelConfiguration configuration { get; set; }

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
