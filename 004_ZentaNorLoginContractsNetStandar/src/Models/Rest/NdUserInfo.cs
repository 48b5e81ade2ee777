/*
 * User record as the server sends it: id, email, display name, organization, sort lookup value and
 * primary cabinet.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    public class NdUserInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// EmitDefaultValue false omits email, organization, sortLookupBy and primaryCabinet when
        /// they are null; id and displayName are always written.
        /// </summary>
        [DataMember(Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "organization", EmitDefaultValue = false)]
        public string Organization { get; set; }
        [DataMember(Name = "sortLookupBy", EmitDefaultValue = false)]
        public string SortLookupBy { get; set; }
        [DataMember(Name = "primaryCabinet", EmitDefaultValue = false)]
        public string PrimaryCabinet { get; set; }
    }
}
