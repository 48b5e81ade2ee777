using System;
using System.Linq;
using VallaRel.Models;

namespace callaTix.Models
{
    /// <summary>
    /// A ZentaNor document (or attachment) that has a local copy in the file storage location.
    /// </summary>
    public class LocalDocument
    {
        public string EnvId { get; set; }
        public int DocNum { get; set; }
        public int Version { get; set; }
        public string Location { get; set; }
        public DocumentModel Info { get; set; }
        public bool ReadOnly { get; set; }
        public bool Echoed { get; set; }
        public bool IsAttachment { get; set; }
        public bool DLPProhibited { get; set; }
        public DateTime Opened { get; set; }

        public string CabinetId => Info?.Locations?.Cabinets?.FirstOrDefault()?.Guid;
    }
}
