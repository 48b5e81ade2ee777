/*
 * Version metadata for a document, with NdVersionInfo adding the version it was created from, that
 * version's name, a WopiSrc string and a version label.
 */
using Newtonsoft.Json;
using System;

namespace VallaRel.Models
{
    public class NdVersion
    {
        /// <summary>
        /// Every member here uses DefaultValueHandling.Populate: when a key is missing from the
        /// JSON the deserializer sets the type's default, such as null for strings, false for
        /// IsLocked and IsOfficial, 0 for Number and DateTime.MinValue for the dates; on write,
        /// defaults are still included.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public DateTime Created { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string CreatedBy { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string Description { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string Extension { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool IsLocked { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public DateTime Modified { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string ModifiedBy { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int Number { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string VerName { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool IsOfficial { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string FlexStoreId { get; set; }
    }

    /// <summary>
    /// Inherits every NdVersion member, so JSON for it carries both sets of keys.
    /// </summary>
    public class NdVersionInfo : NdVersion
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int CreatedFrom { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string CreatedFromName { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string WopiSrc { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string versionLabel { get; set; }
    }
}
