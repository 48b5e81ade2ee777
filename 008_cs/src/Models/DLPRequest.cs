/*
 * Defines the JSON body of a DLP rule check; the constructor fills all four fields. ObjectType is
 * written by name through StringEnumConverter, so Document is sent as "Document", not 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VallaRel.Models
{
    /// <summary>
    /// Object types a DLP rule can be checked against.
    /// </summary>
    public enum DlpObjectTypeEnum
    {
        Document
    }

    /// <summary>
    /// Body of POST /v2/dp/{repositoryId}/rulecheck.
    /// </summary>
    public class DLPRequest
    {
        public DLPRequest(string dlpRuleId, DlpObjectTypeEnum objectType, string objectReference, string schemaVersion)
        {
            DlpRuleId = dlpRuleId;
            ObjectType = objectType;
            ObjectReference = objectReference;
            SchemaVersion = schemaVersion;
        }

        /// <summary>
        /// JsonProperty fixes the camelCase field names whatever naming settings the serializer
        /// uses.
        /// </summary>
        [JsonProperty("dlpRuleId")]
        public string DlpRuleId { get; set; }

        [JsonProperty("objectType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DlpObjectTypeEnum ObjectType { get; set; }

        [JsonProperty("objectReference")]
        public string ObjectReference { get; set; }

        [JsonProperty("schemaVersion")]
        public string SchemaVersion { get; set; }
    }
}
