/*
 * Email settings for a cabinet: an attachment name pattern, an archive mode and a set of default
 * attributes, each a NdDocumentAttribute that can carry a single value, a list of values, a date
 * and descriptions, and that compares field by field.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace VallaRel.Models
{
    public class NdEmailSettings
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string AttachmentNamePattern;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string ArchiveMode;
        /// <summary>
        /// With Ignore, a null EmailDefaultAttributes is left out of written JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<NdDocumentAttribute> EmailDefaultAttributes;

        public class NdDocumentAttribute : System.IEquatable<NdDocumentAttribute>
        {
            /// <summary>
            /// Ignore drops members that hold their defaults on write: Id at 0, DateValue at
            /// DateTime.MinValue, strings and lists at null.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int Id { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Value { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public List<string> Values { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public System.DateTime DateValue { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Description { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public List<string> Descriptions { get; set; }

            /// <summary>
            /// Compares all six members; Values and Descriptions must hold the same strings in the
            /// same order, so ["a","b"] differs from ["b","a"], and a null list differs from an
            /// empty one.
            /// </summary>
            public bool Equals(NdDocumentAttribute other)
            {
                if (other == null)
                {
                    return false;
                }

                return (Id == other.Id && 
                    Value == other.Value && 
                    DateValue.Equals(other.DateValue) && 
                    Description == other.Description && 
                    AreEqual(Values, other.Values) && 
                    AreEqual(Descriptions, other.Descriptions));
            }

            private static bool AreEqual(List<string> first, List<string> second)
            {
                if (first == null && second == null)
                {
                    return true;
                }

                if (first == null || second == null)
                {
                    return false;
                }

                return first.SequenceEqual(second);
            }
        }
    }
}
