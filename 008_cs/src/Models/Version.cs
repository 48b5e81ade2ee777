/*
 * One numbered version of a document with its modification time. Attachments is left out of the
 * serialized JSON when it is null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VallaRel.Models
{
    /// <summary>
    /// One entry of DocumentModel.VersionsModel.Versions.
    /// </summary>
    public class Version
    {
        public int Number { get; set; }

        public DateTime Modified { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<VersionAttachment> Attachments { get; set; }
    }
}
