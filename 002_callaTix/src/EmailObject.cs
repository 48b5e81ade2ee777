/*
 * Describes the JSON shape of an email request: recipients, subject, HTML and plain bodies, and a
 * list of document references, each mapped to a key by its JsonProperty attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Nancy.Serialization.JsonNet;

namespace callaTix
{
    public class emailObject
    {
        /// <summary>
        /// The list has no initializer, so it stays null when the JSON omits the documents key.
        /// </summary>
        [JsonProperty("documents")]
        public List<Document> Documents { get; set; }
        [JsonProperty("to")]
        public string[] To { get; set; }
        [JsonProperty("subject")]
        public string Subject { get; set; }
        [JsonProperty("html")]
        public string Html { get; set; }
        [JsonProperty("plain")]
        public string Plain { get; set; }
    }

    public class Document
    {
        /// <summary>
        /// The JSON key is envId while the property is envID; Json.NET goes by the attribute, so
        /// the key stays envId.
        /// </summary>
        [JsonProperty("envId")]
        public string envID { get; set; }
        [JsonProperty("docNum")]
        public int docNum { get; set; }
        [JsonProperty("version")]
        public int version { get; set; }
        [JsonProperty("attachmentId")]
        public string attachmentId { get; set; }
    }
}
