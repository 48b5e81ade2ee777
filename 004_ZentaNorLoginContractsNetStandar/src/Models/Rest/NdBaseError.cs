/*
 * Base error body with an "error" string; KnownType lets NdError and NdValidationError appear
 * where this type is declared.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    [KnownType(typeof(NdError))]
    [KnownType(typeof(NdValidationError))]
    public class NdBaseError
    {
        [DataMember(Name = "error")]
        public string Error { get; set; }
    }
}
