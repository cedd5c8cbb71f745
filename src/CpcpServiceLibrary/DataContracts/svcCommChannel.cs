/*
 * Describes a communication channel by type, IP address and TCP port for exchange over WCF. The
 * four constructors cover each combination of optional address and port, and whatever a
 * constructor omits keeps its default, null for ipAddress and 0 for port.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
	/// <summary>
	/// Channel description structure
	/// </summary>
	[DataContract(
		Name = "svcCommChannelNm",
		Namespace = "http://www.brasazo.com/cpcpWCF")]
	public class svcCommChannel : IExtensibleDataObject
	{
		private ExtensionDataObject theData;

		/// <summary>
		/// The type of channel.
		/// </summary>
		[DataMember(Name = "typeNm")]
		public int type { get; set; }

		/// <summary>
		/// IP Address.
		/// </summary>
		[DataMember(Name = "ipAddressNm")]
		public string ipAddress { get; set; }

		/// <summary>
		/// TCP Port.
		/// </summary>
		[DataMember(Name = "portNm")]
		public uint port { get; set; }
		public svcCommChannel(int type)
		{
			this.type = type;
		}

		/// <summary>
		/// Example: new svcCommChannel(t, 8080u) yields ipAddress null and port 8080, so receivers
		/// must handle a missing address.
		/// </summary>
		public svcCommChannel(int type, uint port)
		{
			this.type = type;
			this.port = port;
		}

		public svcCommChannel(int type, string ipAddress)
		{
			this.type = type;
			this.ipAddress = ipAddress;
		}

		public svcCommChannel(int type, string ipAddress, uint port)
		{
			this.type = type;
			this.ipAddress = ipAddress;
			this.port = port;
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
