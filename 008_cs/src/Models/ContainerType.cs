namespace VallaRel.Models
{
    /// <summary>
    /// Kind of a container; read from JSON by name (StringEnumConverter) or by number.
    /// </summary>
    public enum ContainerType
    {
        /// <summary>
        /// 0, so a missing value reads as Unknown; the others count up from 1.
        /// </summary>
        Unknown = 0,
        Cabinet,
        Folder,
        Workspace,
        SavedSearch,
        Filter,
        ShareSpace,
        Collection
    }
}
