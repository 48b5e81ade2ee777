namespace ZentaNor.MileVio.Contracts.Models
{
    /// <summary>
    /// A type of file that mileVio can create.
    /// </summary>
    public class DocumentTypeInfo
    {
        public DocumentTypeInfo(string extension, string description)
        {
            Extension = extension;
            Description = description;
        }

        public string Extension { get; }

        public string Description { get; }
    }
}
