/*
 * Error body that adds an optional conflictType, which is null when the field is absent.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    public class NdError : NdBaseError
    {
        [DataMember(Name = "conflictType")]
        public NdConflictType? Conflict { get; set; }
    }
}
