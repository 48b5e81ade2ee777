namespace VallaRel.Models
{
    /// <summary>
    /// An attachment of a single version; same shape as a document attachment.
    /// </summary>
    public class VersionAttachment : DocumentModel.DocumentAttachment
    {
    }
}
