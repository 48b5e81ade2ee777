/*
 * Holds a file path and the name to show for it, both set together by the constructor.
 */
namespace callaTix.Models
{
    public class EmailAttachment
    {
        public EmailAttachment(string path, string displayName)
        {
            Path = path;
            DisplayName = displayName;
        }
        public string Path { get; set; }
        public string DisplayName { get; set; }
    }
}
