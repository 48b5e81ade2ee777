using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using ZentaNor.MileVio.Contracts.Attributes;
using ZentaNor.MileVio.Contracts.Interfaces;
using ZentaNor.MileVio.Contracts.Models;
using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;
using ZentaNor.MileVio.ServerHost.Resources.Texts;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <inheritdoc cref="IFileManager" />
    public class FileManager : IFileManager
    {
        private readonly IMileVioLogger logger;

        private readonly IMileVioFunctionality mileVioFunctionality;

        private readonly IDocumentManager documentManager;

        private readonly IOperatingSystemSpecificOperationsHelper operatingSystemSpecificOperationsHelper;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileManager"/> class.
        /// </summary>
        /// <param name="mileVioFunctionality">The MileVio functionality.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="documentManager">The document manager.</param>
        /// <param name="operatingSystemSpecificOperationsHelper">OS specific functionality helper class.</param>
        public FileManager(IMileVioFunctionality mileVioFunctionality, IMileVioLogger logger, IDocumentManager documentManager, IOperatingSystemSpecificOperationsHelper operatingSystemSpecificOperationsHelper)
        {
            this.logger = logger;
            this.mileVioFunctionality = mileVioFunctionality;
            this.documentManager = documentManager;
            this.operatingSystemSpecificOperationsHelper = operatingSystemSpecificOperationsHelper;
        }

        /// <inheritdoc/>
        public object PrintFile(string documentId, int documentVersion, string filePath, int copies, string batch)
        {
            // Only the file path and copy count reach the OS helper, which does the printing.
            return operatingSystemSpecificOperationsHelper.PrintFile(filePath, copies);
        }

        /// <summary>
        /// Checks whether the specified file is opened by a local process.
        /// Used for identifying whether file could be replaced by a different version
        /// or the copy should be created.
        /// </summary>
        /// <param name="filePath">Absolute path to the file which should be checked.</param>
        /// <returns>true if the file is opened; otherwise, false.</returns>
        public bool IsOpen(string filePath)
        {
            // The storage folder is derived from the current document list's host and user, not
            // from the path being checked.
            return operatingSystemSpecificOperationsHelper.CheckFileIsOpened(
                filePath,
                GetFileStorageLocation());
        }

        /// <summary>
        /// Creates a file of the specified extension and file name.
        /// </summary>
        /// <returns>Absolute path to the created file.</returns>
        /// <param name="extension">Extension of file to be created.</param>
        /// <param name="fileName">File name for the created file.</param>
        /// <param name="user">User name.</param>
        /// <param name="apiHost">API host.</param>
        public string CreateFile(string extension, string fileName, string user, string apiHost)
        {
            // Unlike IsOpen, the folder here is built from the caller's host and user rather than
            // from the current document list.
            return operatingSystemSpecificOperationsHelper.CreateFile(extension, fileName, GetFileStorageLocation(apiHost, user));
        }

        /// <inheritdoc/>
        public IEnumerable<DocumentTypeInfo> GetFileTypes()
        {
            var types = new List<DocumentTypeInfo>
            {
                new(".docx", Resources.Texts.Resources.WordDocumentDescription),
                new(".xlsx", Resources.Texts.Resources.ExcelDocumentDescription),
                new(".pptx", Resources.Texts.Resources.PowerPointDocumentDescription),
                new(".txt", Resources.Texts.Resources.TxtDocumentDescription),
                new(".pages", Resources.Texts.Resources.PagesPublicationDocumentDescription),
                new(".rtf", Resources.Texts.Resources.RichTextDocumentDescription),
            };

            logger.Debug($"FileTypes call finished with {types.Count} types of files");

            return types;
        }

        /// <inheritdoc/>
        public List<object> SelectForImport(bool selectFolder, bool jsonFormat)
        {
            return operatingSystemSpecificOperationsHelper.ShowFileSelectionDialog(selectFolder, jsonFormat);
        }

        /// <inheritdoc />
        public void OpenWithNdOffice(string documentId, int actionMode, string version = null)
        {
            // We don't support it right now.
        }

        /// <summary>
        /// Reads host and user from whatever document list the document manager holds as current at
        /// call time.
        /// </summary>
        private string GetFileStorageLocation()
        {
            var currentDocumentList = documentManager.GetCurrentDocumentList();

            return GetFileStorageLocation(currentDocumentList.Host, currentDocumentList.User);
        }

        private string GetFileStorageLocation(string apiHost, string user)
        {
            var fileStorageLocation = mileVioFunctionality.GetFileStorageLocation();
            // Always joins with '/', whatever the platform: base "C:/Store", host "h1", user "u1"
            // gives "C:/Store/h1/u1". A null host or user leaves an empty segment, as in
            // "C:/Store//u1". Only the base folder is created by GetFileStorageLocation; the host
            // and user subfolders are not created here.
            return $"{fileStorageLocation}/{apiHost}/{user}";
        }

        public string[] CourtFile(string browserAgent, bool allowMultiSelection)
        {
            return null;
        }
    }
}
