/*
 * Declares the file operations the delegates call. PrintFile returns object and SelectForImport a
 * List<object>, so callers must know the concrete result types, which the interface does not name.
 */
using System.Collections.Generic;
using ZentaNor.MileVio.Contracts.Models;

namespace ZentaNor.MileVio.Contracts.Interfaces
{
    /// <summary>
    /// The file work of the callaTix delegates.
    /// </summary>
    public interface IFileManager
    {
        object PrintFile(string documentId, int documentVersion, string filePath, int copies, string batch);
        bool IsOpen(string filePath);
        string CreateFile(string extension, string fileName, string user, string apiHost);
        IEnumerable<DocumentTypeInfo> GetFileTypes();
        List<object> SelectForImport(bool selectFolder, bool jsonFormat);
    }
}
