/*
 * Holds the DateTime eIdExp and the string sessionValue, which JSON carries under a different key.
 */
using Newtonsoft.Json;
using System;

namespace VallaRel.Models
{
    public class NdSessionValueInfo
    {
        public DateTime eIdExp { get; set; }
        [JsonProperty("hugx")]
        public string sessionValue { get; set; }
    }
}
