/*
 * Data contract enum for channel kinds on the wire, published as svcCommChannelTypesNm; only
 * members marked EnumMember are serialized.
 */
using System.Runtime.Serialization;

namespace CpcpServiceLibrary
{
    [DataContract(
    Name="svcCommChannelTypesNm",
    Namespace="http://www.vendor.example/cpcpWCF")]
    public enum svcCommChannelTypes
    {
        [EnumMember]
        NONE,
        [EnumMember]
        UNKNOWN,
        [EnumMember]
        ETHERNET,
        [EnumMember]
        WIFI,
        [EnumMember]
        VPN
    };

}
