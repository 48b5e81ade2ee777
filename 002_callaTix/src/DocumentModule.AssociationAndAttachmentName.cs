using System;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Serilog;
using callaTix.Models;
using VallaRel;
using VallaRel.Models;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace callaTix
    {
    public sealed partial class DocumentModule : NancyModule
        {
        /// <summary>
        /// Helper function to create a new document association and update records
        /// </summary>
        private async Task<LocalDocument> NewDocumentAssociation(LocalDocument localDoc, string location, string doc, int num, int ver)
            {
            // GetFullPath turns a relative path into an absolute one and throws on a malformed
            // path.
            location = Path.GetFullPath(location);//Check to make sure path isn't sucky
            location = location.Trim();
            // The caller's localDoc is discarded and always replaced by a new object.
            localDoc = new LocalDocument();
            localDoc.Location = location;
            bool createBlankDoc = false;
            // A file whose path contains the storage location, host and user is treated as a
            // temporary blank document to be moved. These are substring checks, not a prefix
            // match.
            if (localDoc.Location.Contains(LocalDocList.Host) &&
            localDoc.Location.Contains(LocalDocList.User) &&
            localDoc.Location.Contains(Delegates.GetFileStorageLocation()))
                {
                createBlankDoc = true;
                }

            try
                {//Make sure to request versions so the subversion enhancement works
                // The lookup id has the form "doc|num". If the call fails, it is logged and
                // rethrown, and nothing is added to the list.
                localDoc.Info = await Api.document.GetDocumentInfo($"{doc}|{num}",
                OptionNames.ToNames(OptionalAttributes.StandardAttributes |
                    OptionalAttributes.StatusAttributes |
                    OptionalAttributes.Versions)
                    , null);
                }
                 //Someone may have deleted it.
            catch (Exception ex)
                {
                Log.Error(ex, "GetDocumentInfo call failed for " + location + ".");
                throw;
                }

            localDoc.Version = ver;
            if (createBlankDoc)
                {
                localDoc.Location = null; //clear the location so the system knows the document has moved
                // File.Move throws if a file already exists at the destination.
                File.Move(location, LocalDocList.GetFileLocation(localDoc)); //Move the temp clean document out of the unassigned documents folder
                localDoc.Location = LocalDocList.GetFileLocation(localDoc);  //Update the Local Document to match
                }

            localDoc.Info.Status.Echo = false;//Make sure the client knows not to do anything

            Log.Debug("{location} was removed from the Local Document List", location);
            // TryAdd leaves any existing entry under this key in place, but the list is saved
            // either way.
            LocalDocList.Documents.TryAdd(LocalDocumentList.CreateDocumentKey(doc, num, ver), localDoc);
            Log.Debug("{name} was added to the Local Document List", localDoc.Info.Attributes.Name);
            LocalDocumentList.Save();
            Log.Debug("Associated " + location + " with existing document.  Replaced ID"
                );
            return localDoc;
            }

        private string GetEmailAttachmentName(string path, string pattern,
    string documentId, string versionAndSubversion, string versionName)
            {
            string filePartName = null;

            // Regex to extract the full document name from the file name.
            // The full name can look like 'Service Bus.docx', 'Service Bus (DraftWithViewableRedlines).docx'.
            Regex regex = new Regex(@"^(?<fileName>[\s\S]+) (\d{4}-\d{4}-\d{4})", RegexOptions.IgnoreCase);
            string baseName = Path.GetFileNameWithoutExtension(path);
            GroupCollection groups = regex.Match(baseName).Groups;

            // The name is the text before a " dddd-dddd-dddd" group. "Service Bus
            // 1234-5678-9012.docx" gives "Service Bus". With no match, the whole base name is
            // used.
            if (groups["fileName"].Success)
                {
                filePartName = groups["fileName"].Value;
                }
            else
                {
                filePartName = baseName;
                }

            // Return the local file name if no pattern is used.
            if (string.IsNullOrEmpty(pattern))
                {
                return filePartName + Path.GetExtension(path);
                }

            // Replace the macros with the appropriate file parts.
            string result = pattern.Replace(DOCUMENT_NAME_MACROS, filePartName).
                Replace(DOCUMENT_ID_MACROS, documentId).
                Replace(DOCUMENT_VERSION_NAME_MACROS, versionName ?? string.Empty).
                Replace(DOCUMENT_SUBVERSION_MACROS, versionAndSubversion).
                Replace(DOCUMENT_VERSION_MACROS, versionAndSubversion.Split(new char[] { '.' })[0]);

            // Adding the extension to make it a valid file.
            result += Path.GetExtension(path);

            // The version macro takes only the text before the first dot, so "3.2" gives "3". The
            // original file's extension is always appended after the pattern.
            return result;
            }
        }
    }
