/*
 * Data-contract enum of product codes, serialized by member name through EnumMember.
 */
using System.Runtime.Serialization;

namespace BribeTro
{
    [DataContract]
    public enum ProductCodeEnum
    {
        [EnumMember] Default = 0,
        [EnumMember] IncidentResponse = 1, // ALLEFEN
        [EnumMember] EndpointProtection = 2 // SOLSALIX
    }
}
