/*
 * Carries an application's name, type, handle and version as a WCF data contract; code-built
 * instances set all four through the constructor, while deserialization assigns them directly.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[DataContract(
		Name = "svcApplicationDescriptionNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcApplicationDescription : IExtensibleDataObject
	{
		private ExtensionDataObject theData;
		/// <summary>
		/// No Name is given here, so the wire element names are the property names themselves.
		/// </summary>
		[DataMember]
		public string applicationName { get; set; }
		[DataMember]
		public string applicationType { get; set; }
		[DataMember]
		public string applicationHandle { get; set; }
		[DataMember]
		public string applicationVersion { get; set; }

		public svcApplicationDescription(string name, string type, string handle, string version)
		{
			applicationName = name;
			applicationType = type;
			applicationHandle = handle;
			applicationVersion = version;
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
