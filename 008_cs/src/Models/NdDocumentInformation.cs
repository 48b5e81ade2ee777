/*
 * Reads a document's standard attributes through data contracts: DataMember names map camelCase
 * keys such as createdBy onto the properties, and NdDocumentInformation holds one NdDocumentStat
 * under standardAttributes.
 */
using System;
using System.Runtime.Serialization;

namespace VallaRel.Models
{
    [DataContract]
    public class NdDocumentInformation
    {
        [DataMember(Name = "standardAttributes")]
        public NdDocumentStat DocInfo { get; set; }
    }
    /// <summary>
    /// Only DataMember members are mapped, since the class opts in with DataContract.
    /// </summary>
    [DataContract]
    public class NdDocumentStat
    {
        [DataMember(Name = "createdBy")]
        public string CreatedBy { get; set; }

        [DataMember(Name = "created")]
        public DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedBy")]
        public string ModifiedBy { get; set; }

        [DataMember(Name = "modified")]
        public DateTime ModifiedDate { get; set; }

        [DataMember(Name = "createdByGuid")]
        public string CreatedByGuid { get; set; }

        [DataMember(Name = "modifiedByGuid")]
        public string ModifiedByGuid { get; set; }
    }
}
