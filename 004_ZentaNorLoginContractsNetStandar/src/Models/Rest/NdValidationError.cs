/*
 * Validation error body naming the attribute involved and whether it was auto-corrected, which is
 * false when absent.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    public class NdValidationError : NdBaseError
    {
        [DataMember(Name = "attributeId")]
        public string AttributeId { get; set; }

        [DataMember(Name = "autoCorrected")]
        public bool AutoCorrected { get; set; }
    }
}
