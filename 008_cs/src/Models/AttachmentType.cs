/*
 * Attachment kind: a document (0) or an email (1).
 */
namespace VallaRel.Models
{
    public enum AttachmentType
    {
        Document = 0,
        Email = 1
    }
}
