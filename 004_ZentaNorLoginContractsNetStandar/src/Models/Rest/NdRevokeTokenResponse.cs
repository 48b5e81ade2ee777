/*
 * Revocation reply with one flag under the capitalised name "Revoked"; it is false if missing.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    public class NdRevokeTokenResponse
    {
        [DataMember(Name = "Revoked")]
        public bool Revoked { get; set; }
    }
}
