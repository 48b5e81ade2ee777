using Newtonsoft.Json;

namespace VallaRel.Models
{
    /// <summary>
    /// Answer of POST /v2/dp/{repositoryId}/rulecheck.
    /// </summary>
    public class DLPResponse
    {
        [JsonProperty("rulePermitted")]
        public bool RulePermitted { get; set; }

        /// <summary>
        /// MIP (sensitivity label) verdict; taken as permitted when the field is absent.
        /// </summary>
        [JsonProperty("mipRulePermitted")]
        public bool MipRulePermitted { get; set; } = true;

        /// <summary>
        /// Both verdicts must be true. A missing mipRulePermitted stays true, so rulePermitted
        /// alone decides. This property is never serialized.
        /// </summary>
        [JsonIgnore]
        public bool IsRulePermittedByDlpAndMip => RulePermitted && MipRulePermitted;
    }
}
