/*
 * Serializable user record keyed by member names. Unlike NdUserInfo, it has an Updated timestamp
 * and no sort lookup field, so neither type maps one-to-one to the other.
 */
using System;
using System.Runtime.Serialization;
namespace ZentaNor.Login.Contracts.Models
{
    [DataContract]
    public class UserInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Organization { get; set; }

        [DataMember]
        public DateTime Updated { get; set; }

        [DataMember]
        public string PrimaryCabinet { get; set; }
    }
}
