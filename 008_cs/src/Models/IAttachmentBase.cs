/*
 * Common shape of an attachment: its kind, name and description.
 */
namespace VallaRel.Models
{
    public interface IAttachmentBase
    {
        AttachmentType AttachmentType { get; set; }

        string Name { get; set; }

        string Description { get; set; }
    }
}
