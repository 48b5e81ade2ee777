using Serilog;
using callaTix.Models;
using VallaRel;
using VallaRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web;
using System.Security.Cryptography;

namespace callaTix
{
    /// <summary>
    /// Static helpers for the local copies of documents and attachments, and for the cover sheet
    /// file.
    /// </summary>
    class DocumentFunctions
    {
        /// <summary>
        /// This function checks to see if file locked
        /// </summary>
        /// <param name="fileName">The file path</param>
        /// <returns>Boolean, if lock status</returns>
        internal static bool FileIsOpen(string fileName)
        {
            // A file that does not exist cannot be held open by anything, so it reports as not
            // open.
            if (!File.Exists(fileName))
            {
                return false;
            }

            try
            {
                return Delegates.IsOpen(fileName);
            }
            catch (System.IO.IOException)
            {
                // If checking the file itself throws an I/O error, the file is treated as locked
                // rather than free.
                return true;
            }
        }

        /// <summary>
        /// This function creates a new LocalDocument when info about a document is known but that document is not yet echoed.
        /// This is used by code that needs to drill down through folders and find out lots of file paths.
        /// Disk writes are deferred until Refresh eventually gets called.
        /// </summary>
        /// <param name="LocalDocList">The local document list used to resolve the file location</param>
        /// <param name="doc">Document ID</param>
        /// <param name="ver">Document Version</param>
        /// <param name="info">ZentaNor info response that contains meta-data of the document</param>
        /// <param name="isAttachment">Whether the document is an attachment</param>
        /// <returns>The new local document</returns>
        internal static LocalDocument CreateNewLocalDocument(LocalDocumentList LocalDocList, string doc, int ver, DocumentModel info, bool isAttachment)
        {
            LocalDocument ldoc = new LocalDocument()
            {
                Version = ver,
                Info = info,
                DocNum = info.DocNum,
                EnvId = doc
            };

            // A new copy starts read-only and not yet echoed.
            ldoc.ReadOnly = true;
            ldoc.Echoed = false;
            ldoc.IsAttachment = isAttachment;


            // The location is resolved only after every other field is set, because the whole
            // object is passed to GetFileLocation.
            ldoc.Location = LocalDocList.GetFileLocation(ldoc);

            return ldoc;
        }


        /// <summary>
        /// Changes documentModel to match attachment format.
        /// Returns null if no attachment with the given id is found.
        /// </summary>
        internal static DocumentModel SetAttachmentInfo(DocumentModel info, string doc, int num, int ver, string attachmentId)
        {
            // Version 0 means the document's current attachments; any other number uses the
            // attachments of the matching version entry.
            IEnumerable<DocumentModel.DocumentAttachment> attachments = new List<DocumentModel.DocumentAttachment>();

            string attachmentName;

            if (ver == 0)
            {
                attachments = info.DocumentAttachments.Attachments;
            }
            else
            {

                // Starts empty, so an unknown version number finds no attachment and the method
                // returns null.
                attachments = new List<VersionAttachment>();
                foreach (VallaRel.Models.Version version in info.Versions.Versions)
                {
                    if (version.Number == ver)
                    {
                        attachments = version.Attachments;
                        break;
                    }
                }
            }
            
            attachmentName = null;
            // Only the first attachment whose id matches is used. The result is a new model that
            // carries only the name, extension, ids and number, so no other metadata from info
            // survives. For doc "X" and attachment "7", EnvId becomes "X/7" and DocId becomes the
            // parent's DocId, a space, then "7".
            foreach (DocumentModel.DocumentAttachment attach in attachments)
            {
                if (attach.Id.Equals(attachmentId))
                {
                    attachmentName = attach.Name;
                    DocumentModel docModel = new DocumentModel();

                    docModel.Attributes = new DocumentModel.StandardAttributes();
                    docModel.Attributes.Name = attach.Name;
                    docModel.Attributes.Ext = attach.Ext;

                    docModel.EnvId = $"{doc}/{attachmentId}";
                    docModel.DocId = $"{info.DocId} {attachmentId}";
                    docModel.DocNum = num;

                    info = docModel;

                    break;
                }
            }

            // An attachment that matches but has a blank name is treated the same as no match.
            if (string.IsNullOrWhiteSpace(attachmentName))
            {
                Log.Error("Attempted to download attachment with bad id.");
                return null;
            }            

            return info;
        }

        /// <summary>
        /// The extension is passed without its dot; "pdf" is checked as ".pdf".
        /// </summary>
        internal static bool ValidFileExtension(string extension, string doc)
        {
            // check for ZentaNor executables
            if (HelperFunctions.EndsInProhibitedExtension("." + extension))
            {
                Log.Error("Attempted to download {doc} with bad extension {extension}.", doc, extension);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function takes the CoverSheetData string (containing XML) and a
        /// document key, and creates a cover sheet file stored in use specific appdata.
        /// </summary>
        /// <param name="coverSheetData">The XML response from GET /v1/Document/cover</param>
        /// <returns>Filepath of the cover sheet</returns>
        internal static string FormatCoverSheet(string coverSheetData, string hostName, string username, string envUrl)
        {
            string coverSheetPath = null;
            FileStream fs = null;
            try
            {
                // DTDs are ignored and there is no resolver, so the cover XML cannot pull in
                // external entities or documents.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XPathDocument xdoc = new XPathDocument(XmlReader.Create(new System.IO.StringReader(coverSheetData), readerSettings));

                XslCompiledTransform xslt = new XslCompiledTransform();
                // This base path is used to load the template and also as the page's base href, so
                // relative links in the output resolve against the host.
                string path = "https://" + hostName + "/neWeb2/templates/";
                path += "cover.xslt";
                xslt.Load(path);

                // Host and user names become folder names. The folder must already exist, because
                // File.Open does not create directories.
                string resolvedPath = Path.Combine(Delegates.GetFileStorageLocation(), CleanDirectoryPath(hostName), CleanDirectoryPath(username));

                // The same envUrl maps to the same file name within a process, and FileMode.Create
                // overwrites any earlier cover sheet.
                coverSheetPath = $"{resolvedPath}\\cover{envUrl.GetHashCode()}.html";

                fs = File.Open(coverSheetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                TextWriter writer = new StreamWriter(fs);

                writer.WriteLine("<!DOCTYPE html>\r\n<html><head><base href=\"{0}\"/></head>", path);

                writer.WriteLine("<body>");

                // The transformation is actually started here.
                xslt.Transform(xdoc, null, writer);

                writer.WriteLine("</body></html>");


                // The writer is never disposed, so it must be flushed before the stream closes or
                // buffered text is lost. Setting fs to null afterwards stops the finally block
                // from closing it a second time.
                writer.Flush();
                fs.Close();
                fs = null;
            }
            finally
            {
                // On failure the stream is still closed and the exception propagates, so no path
                // is returned.
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return coverSheetPath;
        }

        /// <returns>The cleaned path.</returns>
        internal static string CleanDirectoryPath(string name)
        {
            // Invalid characters are dropped, not replaced; for example, "a|b" becomes "ab".
            StringBuilder sb = new StringBuilder(name.Length);
            char[] invalidChars = Path.GetInvalidPathChars();
            foreach (char c in name)
            {
                if (!invalidChars.Contains(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true only when the file was written after it was created, comparing to the
        /// second, and after the server's modified time. Any failure returns true, so an uncertain
        /// file gets uploaded rather than skipped.
        /// </summary>
        internal static bool NeedsUpload(LocalDocument doc)
        {
            try
            {
                DateTime lastWriteTime = File.GetLastWriteTimeUtc(doc.Location);
                DateTime createdTime = Delegates.GetCreatedTime(doc.Location);
                DateTime uploadedTime = doc.Info.Attributes.Modified;

                bool needsUpload = false;

                // Compare base datetime strings to ignore discrepancies in ms
                string baseLastWriteTime = lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");

                // A write at 10:00:00.900 on a file created at 10:00:00.100 gives equal strings,
                // so the file counts as unchanged.
                if (createdTime.ToString("yyyy-MM-dd HH:mm:ss").Equals(baseLastWriteTime) == false && lastWriteTime > uploadedTime)
                {
                    needsUpload = true;
                }

                return needsUpload;
            }
            catch (Exception e)
            {
                Log.Error("Failed to determine if file needs upload. Exeption:" + e.ToString());
                return true;
            }
        }
    }   // End of class DocumentFunctions
}
