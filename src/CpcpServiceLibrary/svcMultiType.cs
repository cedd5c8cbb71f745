/*
 * Wraps one untyped Value so a single contract can carry several payload kinds; the KnownType
 * attributes tell the serializer which runtime types to expect there, so a new payload type needs
 * its own KnownType.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	[KnownType(typeof(svcApplicationDescription[]))]
	[DataContract(
		Name = "svcMultiTypeNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	[KnownType(typeof(string))]
	[KnownType(typeof(svcDeviceDescription))]
	[KnownType(typeof(byte[]))]
	public class svcMultiType : IExtensibleDataObject
	{
		private ExtensionDataObject theData;

		[DataMember]
		public object Value { get; set; }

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
