/*
 * Holds cabinet-level settings as public fields, some booleans and some strings; Newtonsoft.Json
 * maps public fields as it does properties.
 */
using Newtonsoft.Json;

namespace VallaRel.Models
{
    public class NdCabinetSettings
    {
        public bool ArchivalCabinet;
        public bool AllowExternalCreate;
        public string AllowTopLevelFolderCreate;
        public string AllowDocDelete;
        public string AllowIncomingEmail;
        public bool InheritFolderACLs;
        public bool ForceFoldering;
        public bool AllowFileInWorkspaces;
        public bool EditAllVersions;
        public string DesignateOfficialVersion;
        public string StoreDocumentCompares;
        /// <summary>
        /// Populate sets EmailSettings to its default, null, when the JSON omits it.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public NdEmailSettings EmailSettings;
        public bool EnableDocumentLock;
    }
}
