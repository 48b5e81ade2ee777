/*
 * Serves the local document endpoints around a list of downloaded documents that documentManager
 * owns and that this class reads through GetCurrentDocumentList and persists with Save after
 * changing it. Downloads go through DownloadDocument or DownloadAttachment: each fetches server
 * info, checks the extension, builds a LocalDocument and asks CanEchoDocument whether an existing
 * local copy can be served before downloading a fresh one. UploadAsync compares cached and server
 * modification data, pushes the file, refreshes the cached info and re-keys and moves the file
 * when the server reports a new version. Delete either keeps the file and marks it echoed or
 * removes the file and its entry. Open hands DeleteDLPDocument to the DLP manager as a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ZentaNor.Rest.Contracts.Enums.V2;
using ZentaNor.Rest.Contracts.Models.V1;
using ZentaNor.Rest.Contracts.Models.V2;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Constants;
using ZentaNor.MileVio.Common.Functions;
using ZentaNor.MileVio.Common.Resources;
using ZentaNor.MileVio.Contracts.Interfaces;
using ZentaNor.MileVio.Contracts.Interfaces.Api;
using ZentaNor.MileVio.Contracts.Interfaces.ModuleServices;
using ZentaNor.MileVio.Contracts.Models;
using ZentaNor.MileVio.Rest.RESTFunctionality;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <summary>
    /// Keeps no document state of its own. Every lookup and mutation goes through the list returned
    /// by documentManager, so two calls see each other's changes only after they touch that shared
    /// list.
    /// </summary>
    public class DocumentService : IDocumentService
    {
        #region vars
        /// <summary>
        /// Placeholders that GetEmailAttachmentName substitutes into the cabinet's attachment name
        /// pattern: file name, document id, version, version plus subversion, and version name.
        /// </summary>
        private const string DocumentNameMacros = @"%n";
        private const string DocumentIdMacros = @"%i";
        /// <summary>
        /// "%v" is a prefix of "%vs" and "%vn", so it must be replaced last. With label "3.2",
        /// replacing "%v" first would turn "%vs" into "3s" and "%vn" into "3n".
        /// </summary>
        private const string DocumentVersionMacros = @"%v";
        private const string DocumentSubVersionMacros = @"%vs";
        private const string DocumentVersionNameMacros = @"%vn";
        /// <summary>
        /// Compared against the file extension with its dots removed, using List.Contains with
        /// default string equality. "report.docx" matches, while "report.DOCX" does not because the
        /// comparison is case sensitive.
        /// </summary>
        private static string documentExtensionsForAutoCheckin = "csv,dif,doc,dochtml,docm,docx,docxml,dot,dothtml,dotm,dotx,dqy,eml,hol,ics,iqy,msg,odc,odp,ods,odt,oft,pot,pothtml,potm,potx,ppa,ppam,pps,ppsm,ppsx,ppt,ppthtml,pptm,pptx,pptxml,pst,pwz,rtf,sldm,sldx,slk,slw,thmx,vcf,vcs,wbk,wiz,xla,xlam,xlb,xlc,xlk,xll,xlm,xls,xlsb,xlshtml,xlsm,xlsx,xlt,xlthtml,xltm,xltx,xlw,xnk";
        private readonly IMileVioFunctionality mileVioFunctionality;
        private readonly IFileManager fileManager;
        private readonly IDocumentManager documentManager;
        private readonly IDocumentFunctions documentFunctions;
        private readonly IApiClient apiClient;
        private readonly IHelperFunctions helperFunctions;
        /// <summary>
        /// Receives DeleteDLPDocument as its delete callback each time Open starts tracking a file.
        /// </summary>
        private readonly IDLPManager dlpManager;
        private readonly IMileVioLogger logger;
        #endregion vars

        #region Ctors
        /// <summary>
        /// DocumentService
        /// </summary>
        /// <param name="mileVioFunctionality">Handles the mac and windows specific calls in mileVioFunctionality</param>
        /// <param name="fileManager">Handles the mac and windows specific interations with the local file system in fileManager</param>
        /// <param name="documentManager">Loads, saves and manages the document list in the documentManager</param>
        /// <param name="documentFunctions">Functions specifically used for managing documents in the documentFunctions</param>
        /// <param name="apiClient">Contains all the API calls made to the API in the apiClient</param>
        /// <param name="helperFunctions">Holds various helper functions in helperFunctions</param>
        /// <param name="dlpManager">Manages the process of checking in DLP documents</param>
        public DocumentService(IMileVioFunctionality mileVioFunctionality,
                               IFileManager fileManager,
                               IDocumentManager documentManager,
                               IDocumentFunctions documentFunctions,
                               IApiClient apiClient,
                               IHelperFunctions helperFunctions,
                               IMileVioLogger logger,
                               IDLPManager dlpManager)
        {
            // Stores the collaborators without null checks, so a missing dependency only fails on
            // the first call that uses it.
            this.mileVioFunctionality = mileVioFunctionality;
            this.fileManager = fileManager;
            this.documentManager = documentManager;
            this.documentFunctions = documentFunctions;
            this.apiClient = apiClient;
            this.helperFunctions = helperFunctions;
            this.dlpManager = dlpManager;
            this.logger = logger;
        }
        #endregion Ctors

        #region Methods

        /// <summary>
        /// Serializes only the values of the list, so the JSON array carries the documents but not
        /// their lookup keys.
        /// </summary>
        public string List()
        {
            logger.Debug("Document List call was received");

            return JsonConvert.SerializeObject(documentManager
                     .GetDocumentsFromCurrentDocumentList().Values);
        }

        /// <summary>
        /// Looks the document up without an attachment id, so only regular documents can be
        /// printed. A missing entry yields a failure object instead of an exception, unlike Info
        /// and the other lookup methods.
        /// </summary>
        public object Print(string documentId, int documentNum, int documentVersion, int copies, string batch)
        {
            LocalDocument theRequestedDocument = this.documentManager.GetDocumentFromCurrentDocumentList(documentId, documentNum, documentVersion);
            if(theRequestedDocument is null)
            {
                logger.Debug("Document PrintFile call failed, the document was not in the local document list");
                return new { result = false
                           , reason = "The document wasn't found in the local document list" };
            }

            // Prints the path stored in the list rather than any path from the caller.
            return this.fileManager.PrintFile(documentId, documentVersion, theRequestedDocument.Location, copies, batch);
        }

        public async Task<object> DownloadAsync(string documentId, int documentNum, int documentVersion, string attachmentId)
        {
            // Echo state is read once per request and only passed on for regular documents;
            // attachments always fetch info with echo off.
            bool echo = mileVioFunctionality.Echoing();

            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                logger.Debug("Document Download call for regular document");
                return await this.DownloadDocument(documentId, documentNum, documentVersion, echo);
            }

            logger.Debug("Document Download call for an attachment");
            // Trimmed so the attachment key matches the one Open builds from a trimmed id.
            attachmentId = attachmentId.Trim();
            return await this.DownloadAttachment(documentId, documentNum, documentVersion, attachmentId);
        }

        public object CreateFile(string ext, string name)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();
            // User and host recorded on the list are handed to the file manager, which decides
            // where the new file goes.
            string user = localDocList.User;
            string host = localDocList.Host;
            string location = fileManager.CreateFile(ext, name, user, host);
            // An empty or whitespace path means creation failed; the caller gets a reason object,
            // and success returns only the location, with no result flag.
            if (String.IsNullOrWhiteSpace(location))
            {
                logger.Debug(name + " wasn't created");
                return new { reason = "The file wasn't created" };
            }
            logger.Debug("Document CreateFile call succeeded");
            return new { location };
        }

        public IEnumerable<DocumentTypeInfo> GetFileTypes()
        {
            return fileManager.GetFileTypes();
        }

        public object SelectForImport(bool selectFolder, bool jsonFormat)
        {
            var files = fileManager.SelectForImport(selectFolder, jsonFormat);
            // Returns the serialized JSON string typed as object, as List does.
            var result = JsonConvert.SerializeObject(files);
            logger.Debug("SelectForImport call succeeded, selectFolder: " + selectFolder);
            return result;
        }

        public object Email(string body)
        {
            // The body must be JSON for EmailObject. Documents, To, Subject, Html and Plain are
            // read from it, and documents and recipients may be absent.
            EmailObject emailObject = JsonConvert.DeserializeObject<EmailObject>(body);
            List<EmailDocument> emailDocs = emailObject.Documents;
            List<EmailAttachment> emailValues = new List<EmailAttachment>();
            NdCabinetSettings cabinetSettings = null;
            if (emailDocs != null)
            {
                // Cabinet settings come from the first document only, so every attachment is named
                // with that document's pattern. First throws if the list is present but empty.
                EmailDocument emailDoc = emailDocs.First();
                LocalDocument localDocument = documentManager.GetCurrentDocumentList().GetDocument(emailDoc.EnvelopeId, emailDoc.DocumentNum, emailDoc.Version, emailDoc.AttachmentId);
                if (localDocument != null)
                {
                    // Blocks on the task result, and a failing settings call aborts the whole
                    // email before anything is sent.
                    cabinetSettings = this.apiClient.Cabinet.Settings(localDocument.CabinetId).Result;
                }

                // Each document must already be in the local list. A single missing one throws and
                // no email is sent.
                foreach (EmailDocument doc in emailDocs)
                {
                    LocalDocument theDoc = documentManager.GetCurrentDocumentList().GetDocument(doc.EnvelopeId, doc.DocumentNum, doc.Version, doc.AttachmentId);
                    if (theDoc == null)
                    {
                        logger.Debug("Document is not in the local document list");
                        throw new ArgumentException("Document not in local document list");
                    }
                    string versionName = string.Empty;
                    string versionLabel = string.Empty;
                    // Version info is optional. If the call fails, or its task is null so
                    // versionInfo is null and the next line throws, the error is logged and both
                    // strings stay empty.
                    try
                    {
                        var versionInfo = apiClient.Document.VersionInfo(theDoc.EnvId, doc.Version.ToString())?.Result;
                        versionName = versionInfo.VersionName;
                        versionLabel = versionInfo.VersionLabel;
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, "Could not get document version info");
                    }

                    // The attachment uses the local file as content and the pattern-derived name
                    // as display name. With an empty version label, "%v" and "%vs" become empty
                    // strings.
                    emailValues.Add(new EmailAttachment(theDoc.Location, GetEmailAttachmentName(theDoc.Location, cabinetSettings?.EmailSettings?.AttachmentNamePattern, theDoc.Info.DocId, versionLabel, versionName), theDoc.Info.DocId));
                }
            }

            string[] emailIds = emailObject.To;
            string emailIdList = string.Empty;
            if (emailIds != null)
            {
                foreach (string emailId in emailIds)
                {
                    // Each id keeps its trailing separator, so ["a@x", "b@y"] becomes "a@x;b@y;".
                    emailIdList += emailId + ";"; // Need to pass in email IDs separated by ";"
                }
            }
            string subject = emailObject.Subject;
            string html = emailObject.Html;
            string plain = emailObject.Plain;
            // The platform-specific layer does the actual sending; its result is returned
            // unchanged.
            object result = mileVioFunctionality.Email(emailValues, emailIdList, subject, html, plain);
            logger.Debug("Document Email call succeeded");
            return result;
        }

        public LocalDocument Info(string documentId, int documentNum, int documentVersion)
        {
            // Lookup without an attachment id. A missing entry throws ArgumentException, which
            // callers receive instead of a result object.
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }
            logger.Debug("Document Info call succeeded for " + doc.Info.Attributes.Name);
            return doc;            
        }

        public object Open(string documentId, string attachmentId, int documentNum, int openMode, int documentVersion)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();

            // The key depends on whether an attachment id is given. The attachment id is trimmed
            // first, matching DownloadAsync.
            string key;
            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                key = localDocList.CreateDocumentKey(documentId, documentNum, documentVersion);
            }
            else
            {
                attachmentId = attachmentId.Trim();
                key = localDocList.CreateAttachmentKey(documentId, documentNum, documentVersion, attachmentId);
            }

            LocalDocument localDoc;
            // Reads the dictionary directly by key rather than through GetDocument.
            if (!documentManager.GetCurrentDocumentList().Documents.TryGetValue(key, out localDoc))
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in list");
            }

            // An entry can exist without a downloaded file; opening that is treated as a caller
            // error.
            if (String.IsNullOrWhiteSpace(localDoc.Location))
            {
                logger.Debug("Document is not downloaded, but is in local document list");
                throw new ArgumentException("Document not downloaded");
            }

            // A prohibited extension returns a plain failure object without throwing, so the
            // caller cannot tell it apart from an open failure.
            if (helperFunctions.EndsInProhibitedExtension(localDoc.Location))
            {
                logger.Debug("Attempted to Open file with bad extension, file " + localDoc.Location);
                return new { result = false };
            }

            // Skips launching when the file is already open, but still falls through to the DLP
            // tracking below.
            if (!fileManager.IsOpen(localDoc.Location))
            {
                try
                {
                    documentFunctions.OpenLocalFile(localDoc, openMode, regularDocEdit: true);
                }
                catch (Exception e)
                {
                    // The error is shown to the user as well as logged, and tracking is not
                    // started.
                    mileVioFunctionality.ShowErrorMessage(e.Message);
                    logger.Error(e, "Unable to open document " + localDoc.Location);
                    return new { result = false };
                }
            }

            // Only extensions in the auto-checkin list get change tracking. Other files return
            // success right after opening.
            if(documentExtensionsForAutoCheckin
                .Split(',')
                .ToList()
                .Contains(Path.GetExtension(localDoc.Location)?.Replace(".","")))
            {
                // Polls every 500 ms up to 20 times, so 20 × 500 = 10 000 ms, and blocks the
                // calling thread meanwhile. If the file never reports open, tracking is skipped
                // and the call still returns success.
                int tries = 20; // 10 seconds
                int attempt = 0;
                int delay = 500;

                for (; attempt < tries; attempt++)
                {
                    System.Threading.Thread.Sleep(delay);

                    if (this.documentFunctions.FileIsOpen(localDoc.Location))
                    {
                        // The callback is registered on every tracked open, before tracking of
                        // this document starts.
                        this.dlpManager.InitDLPManager(this.DeleteDLPDocument);  
                        this.dlpManager.StartTrackingChangesIfNeeded(localDoc);

                        break;
                    }
                }
            }

            logger.Debug("Document Open call succeeded");
            return new { result = true };
        }

        public object DocumentOpened(string documentId, int documentNum, int documentVersion)
        {
            // Regular documents only; attachments are not looked up here.
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }
            logger.Debug("Document DocumentOpened call succeeded");
            // Reports the file system's last access time in UTC for the stored path.
            return new { lastOpened = File.GetLastAccessTimeUtc(doc.Location) };
        }

        public object DocumentIsOpen(string documentId, int documentNum, int documentVersion, string attachmentId)
        {
            // Unlike DocumentOpened, this lookup includes the attachment id, so it also works for
            // attachments.
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion, attachmentId);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }
            logger.Debug("Document DocumentIsOpen call succeeded for " + doc.Info.Attributes.Name);
            return new { isOpen = documentFunctions.FileIsOpen(doc.Location) };
        }

        public object LastModified(string documentId, int documentNum, int documentVersion)
        {
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }
            // needsUpload comes from documentFunctions, so the reported timestamp and the upload
            // decision come from different sources.
            var needsUpload = documentFunctions.NeedsUpload(doc);
            
            logger.Debug("Document LastModified call succeeded");
            return new { lastModified = File.GetLastWriteTimeUtc(doc.Location), needsUpload };
        }

        public object Size(string documentId, int documentNum, int documentVersion)
        {
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }
            // FileInfo.Length throws if the file is missing, so a list entry without a file fails
            // here.
            var info = new FileInfo(doc.Location);
            logger.Debug("Document DocumentOpened call succeeded");
            return new { size = info.Length };
        }

        public object Forget(string documentId, int documentNum, int documentVersion, string attachmentId)
        {
            string key;
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();
            // The key is built here, but the lookup below goes through GetDocument. The attachment
            // id is not trimmed, unlike in Open and DownloadAsync.
            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                key = localDocList.CreateDocumentKey(documentId, documentNum, documentVersion);
            }
            else
            {
                key = localDocList.CreateAttachmentKey(documentId, documentNum, documentVersion, attachmentId);
            }
            LocalDocument localDoc = localDocList.GetDocument(documentId, documentNum, documentVersion, attachmentId);
            // Forgetting something not in the list still reports forgotten = true, so repeated
            // calls succeed.
            if (localDoc == null)
            {
                logger.Debug("Document is not in the local document list, nothing to forget.");
                return new { forgotten = true };
            }

            try
            {
                // Clears attributes such as read-only on the file, which is left on disk. Only the
                // list entry is removed.
                File.SetAttributes(localDoc.Location, FileAttributes.Normal);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                // if we cant' set the attribute (or the file is already gone), it doesn't matter so we'll just continue along.
            }

            // forgotten is false only when the key was already gone by the time of removal. The
            // list is saved either way.
            bool forgotten = localDocList.Documents.TryRemove(key, out _);
            documentManager.Save();
            logger.Debug(localDoc.Location + " was forgotten and removed from Local Document List");
            return new { forgotten };
        }

        public object ForgetPaths(string body)
        {
            // Expects a JSON object whose "files" property is an array of file paths.
            dynamic request = JsonConvert.DeserializeObject(body);
            var files = JArray.FromObject(request.files);
            if (files != null)
            {
                foreach (string filePath in files)
                {
                    try
                    {
                        // Each path is turned into a key through the path-based CreateDocumentKey
                        // overload. The list is saved after every single removal.
                        documentManager.GetCurrentDocumentList().Documents.TryRemove(documentManager.GetCurrentDocumentList().CreateDocumentKey(filePath), out _);
                        documentManager.Save();
                        logger.Debug(filePath + " was removed from the Local Document List");
                    }
                    catch (Exception ex)
                    {
                        // A failure for one path is logged and the loop moves on, so the call
                        // always reports success.
                        logger.Error(ex, "Failure to remove " + filePath + " from list.");
                    }
                }
            }
            return new { result = true };
        }

        public async Task<object> UploadAsync(string documentId, int documentNum, int documentVersion, bool newver, string location, string description, string verName, bool official, bool allocatesubversion)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();
            // Key for the requested version. The catch block uses it to drop a freshly associated
            // entry when the upload fails.
            string key = documentManager.GetCurrentDocumentList().CreateDocumentKey(documentId, documentNum, documentVersion);
            var localDoc = localDocList.GetDocument(documentId, documentNum, documentVersion);
            
            // For a save to the same version with no local changes, nothing is sent and success is
            // reported with the version unchanged.
            if (!newver && localDoc != null && !this.documentFunctions.NeedsUpload(localDoc))
            {
                logger.Debug("No changes to upload for file: " + localDoc.Location);
                return new { result = true, version = documentVersion, newVersion = newver };
            }

            // The extension check uses the known local path when there is one, otherwise the path
            // the caller supplied.
            string uploadLocation = localDoc?.Location ?? location;
            if (uploadLocation != null && helperFunctions.EndsInProhibitedExtension(uploadLocation))
            {
                logger.Debug("Attempted to upload bad file type.  File " + uploadLocation);
                return new { result = false };
            }

            // A caller-supplied path for a document not yet in the list is attached to the server
            // document first. NewDocumentUploaded later lets DeleteDocument drop the entry even
            // when the file cannot be deleted.
            if (location != null && localDoc == null)
            {
                localDoc = await NewDocumentAssociation(location, documentId, documentNum, documentVersion);
                localDoc.NewDocumentUploaded = true;
            }
            else if (localDoc == null)
            {
                logger.Debug("Document is not in the local document list");
                return new { result = false };
            }

            // The attempt time is saved before contacting the server and cleared only after
            // success, so a failed upload leaves it in the saved list.
            localDoc.LastUploadAttempt = DateTime.UtcNow;
            documentManager.Save();

            localDoc.DocNum = documentNum;
            // Slashes in the incoming id are stored as colons, e.g. "a/b" becomes "a:b".
            localDoc.EnvId = documentId.Replace('/', ':');
            // For a new-version upload, Version keeps its old value until the server reply
            // supplies NewVersion.
            if (!newver)
                localDoc.Version = documentVersion;

            bool unexpectedNew = false;

            NdDocumentStat response;
            try
            {
                // Starts from the cached status and defaults to false when no status is cached.
                // The server check below may replace it.
                bool reqCs = (localDoc.Info.Status?.ContentServerSupported) ?? false;
               
                string uploadId = localDoc.EnvId;
                // The server id is "envelope|number" unless the envelope id already contains a
                // pipe, e.g. "abc" with number 2 becomes "abc|2".
                if (!uploadId.Contains("|"))
                {
                    uploadId += "|" + localDoc.DocNum;
                }

                // Only a plain save over an existing version checks the server. If the server's
                // Modified time for that version differs from the cached one, the upload becomes a
                // new version and unexpectedNew is set. If either version list lacks the number,
                // SingleOrDefault yields null and the dereference throws into the catch below.
                if (!newver && string.IsNullOrWhiteSpace(location))
                {
                    var statusAttributes = new List<OptionalAttributes>() 
                    {
                         OptionalAttributes.Status           // 16384
                        ,OptionalAttributes.Versions         // 512
                    };
                    
                    var responseInfo = await apiClient.Document.GetDocumentInfo($"{documentId}|{documentNum}", statusAttributes);
                    reqCs = responseInfo.Status.ContentServerSupported;
                    var docVersion = responseInfo.Versions.Versions.SingleOrDefault(verNum => verNum.Number == documentVersion);
                    var docInfoVersion = localDoc.Info.Versions.Versions.SingleOrDefault(verNum => verNum.Number == documentVersion);
                    if (!docVersion.Modified.Equals(docInfoVersion.Modified))
                    {
                        newver = true;
                        unexpectedNew = true;
                    }
                }

                bool isLocationNull = String.IsNullOrWhiteSpace(location);
                // Local write time is sent with the upload when the entry has a path, otherwise
                // null.
                DateTime? locationFileLastWriteTimeUtc = !string.IsNullOrWhiteSpace(localDoc?.Location) ? File.GetLastWriteTimeUtc(localDoc.Location) : default(DateTime?);

                // Blocks on a nested task synchronously, so the calling thread waits for the whole
                // upload.
                response = apiClient.Document.PutDocument(newver, uploadId, isLocationNull, documentVersion, localDoc.Location, null, description, localDoc.Info.Attributes.Ext, reqCs, allocatesubversion, verName, official, locationFileLastWriteTimeUtc).Result.Result;

                // need to get updated doc info to save to the local doc list
                var optionalAttribute = new List<OptionalAttributes>() 
                {
                   OptionalAttributes.Validity                     // 256
                  ,OptionalAttributes.Status                       // 16384
                  ,OptionalAttributes.Versions                     // 512
                  ,OptionalAttributes.AttributesDlpLastCheckedTime // 1048576
                };

                // Attachments need their attachment data requested as well, the same extra
                // attributes GetDocumentInfo adds for attachments.
                if (localDoc.IsAttachment)
                {
                    optionalAttribute.Add(OptionalAttributes.Attachments);                // 1
                    optionalAttribute.Add(OptionalAttributes.Attributes_FileAttachments); // 131072
                }
                // Workspace information is requested only when echoing is on and this is a save of
                // an already known document.
                if (mileVioFunctionality.Echoing() && String.IsNullOrWhiteSpace(location))
                {
                    optionalAttribute.Add(OptionalAttributes.CreateInWorkspace); // 4096
                }

                var info = await apiClient.Document.GetDocumentInfo($"{documentId}|{documentNum}", optionalAttribute);

                // For a newly imported file, the server's created and modified metadata is aligned
                // with the local file's write time. A failure here is only logged and does not
                // fail the upload.
                if (!string.IsNullOrWhiteSpace(location))
                {
                    try
                    {
                        DateTime localLastWrite = File.GetLastWriteTime(location);
                        var docInfo = new NdDocumentInformation();
                        docInfo.DocInfo = new NdDocumentStat();
                        docInfo.DocInfo.ModifiedDate = localLastWrite.ToUniversalTime();
                        docInfo.DocInfo.ModifiedBy = info.Attributes.CreatedByGuid;
                        docInfo.DocInfo.CreatedBy = info.Attributes.CreatedByGuid;
                        docInfo.DocInfo.CreatedDate = info.Attributes.Created;
                        await apiClient.Document.PutCreModInfo(uploadId, docInfo);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "PutCreModInfo call failed.");
                    }
                }
                // Later NeedsUpload and CanEchoDocument checks compare against this refreshed
                // server info, not the pre-upload copy.
                localDoc.Info = info;
                localDoc.LastUploadAttempt = null;
                documentManager.Save();
                logger.Debug("Upload complete, List saved");
            }
            catch (Exception e)
            {
                // On failure only a new association, the one with a caller path, is removed from
                // the list. Existing entries stay, and the exception is rethrown.
                if(!string.IsNullOrWhiteSpace(location))
                    localDocList.Documents.TryRemove(key, out _);

                documentManager.Save();

                logger.Error(e, "PutDocument call failed for " + localDoc.Location + ".");
                throw;
            }

            if (unexpectedNew)
            {
                // After an unexpected new version, the requested version is downloaded over the
                // local file before the re-keying below.
                apiClient.Document.Download(localDoc.Location, documentId, documentVersion, documentNum, overwrite: true);
            }
            if (response != null)
            {
                if (response.NewVersion.HasValue)
                {
                    int version = (int)response.NewVersion;
                    // The current path is captured before Version changes, because GetFileLocation
                    // derives the destination from the updated entry.
                    string orginalLocation = Path.GetFullPath(localDocList.GetFileLocation(localDoc));
                    localDoc.Version = version;
                    // Re-keys the entry: uploading version 3 with NewVersion 4 removes the key for
                    // 3, adds one for 4, then moves the file to the version-4 path and stores that
                    // path.
                    localDocList.Documents.TryRemove(localDocList.CreateDocumentKey(documentId, documentNum, documentVersion), out _);
                    localDocList.Documents.TryAdd(localDocList.CreateDocumentKey(documentId, documentNum, version), localDoc);
                    localDoc.Location = null;
                    File.Move(orginalLocation, localDocList.GetFileLocation(localDoc));
                    localDoc.Location = localDocList.GetFileLocation(localDoc);

                    documentManager.Save();
                    logger.Debug($"Document Upload call succeeded for {localDoc.Info.Attributes.Name} to version {version}");
                    return new { result = true, version, newVersion = newver };
                }
                else
                {
                    logger.Debug($"Document Upload call succeeded for {localDoc.Info.Attributes.Name} to version {documentVersion}");
                    return new { result = true, version = documentVersion, newVersion = newver };
                }
            }
            // A null upload response is reported as failure without throwing.
            logger.Debug("Document Upload call returned false");
            return new { result = false };
        }

        public object Delete(string documentId, int documentNum, int documentVersion, string attachmentId, object args)
        {
            var doc = documentManager.GetCurrentDocumentList().GetDocument(documentId, documentNum, documentVersion, attachmentId);
            if (doc == null)
            {
                logger.Debug("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            // With echoing on and the server marking the document as echo, a regular,
            // non-DLP-prohibited document keeps its file. Only the Echoed flag is set and saved,
            // and the call still reports deleted = true.
            if (!doc.IsAttachment && mileVioFunctionality.Echoing() && doc.Info.Status != null && doc.Info.Status.Echo && !doc.DLPProhibited)
            {
                logger.Debug("Echoing is enabled for " + doc.Location + ".");
                doc.Echoed = true;
                documentManager.Save();
                return new { deleted = true };
            }

            // Otherwise the file and its entry are removed. DeleteDocument throws on most failures
            // rather than returning false.
            return new { deleted = DeleteDocument(doc, documentId, args) };
        }
        #endregion Methods

        #region Privates
        private async Task<LocalDocument> NewDocumentAssociation(string location, string documentId, int documentNum, int documentVersion)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();
            // Normalized to a full path and then trimmed before any containment checks.
            location = Path.GetFullPath(location);
            location = location.Trim();
            LocalDocument localDoc = new LocalDocument();
            localDoc.Location = location;

            bool createBlankDoc = false;
            // Plain substring checks: a path containing the list's host, the user and the storage
            // root counts as a managed file and is moved into the list's own location for this
            // document. Any other path stays where it is.
            if (localDoc.Location.Contains(localDocList.Host) && localDoc.Location.Contains(localDocList.User) && localDoc.Location.Contains(mileVioFunctionality.GetFileStorageLocation()))
            {
                createBlankDoc = true;
            }

            DocumentModel newInfo;
            try
            {
                var optionalAttributes = new List<OptionalAttributes>() 
                {
                       OptionalAttributes.Validity // 256
                      ,OptionalAttributes.Status   // 16384
                      ,OptionalAttributes.Versions // 512
                };

                // A failed info call is logged and rethrown, leaving the list untouched.
                newInfo = await apiClient.Document.GetDocumentInfo($"{documentId}|{documentNum}", optionalAttributes);
            }
            catch (Exception e)
            {
                logger.Error(e, "GetDocumentInfo call failed for " + location + ".");
                throw;
            }
            localDoc.Info = newInfo;
            // Version is set before GetFileLocation is asked for the destination, so the computed
            // path reflects the requested version.
            localDoc.Version = documentVersion;
            if (createBlankDoc)
            {
                localDoc.Location = null;

                File.Move(location, localDocList.GetFileLocation(localDoc));
                localDoc.Location = localDocList.GetFileLocation(localDoc);
            }
            // Until the info is refreshed, Delete will not treat this entry as echoed and will
            // remove the file instead.
            localDoc.Info.Status.Echo = false;

            logger.Debug(location + " was removed from the Local Document List");
            // TryAdd leaves an existing entry under this key unchanged.
            localDocList.Documents.TryAdd(localDocList.CreateDocumentKey(documentId, documentNum, documentVersion), localDoc);
            logger.Debug(localDoc.Info.Attributes.Name + " was added to the Local Document List");
            documentManager.Save();
            logger.Debug("Associated " + location + " with existing document.  Replaced ID");
            return localDoc;
        }

        private async Task<object> DownloadDocument(string documentId, int documentNum, int documentVersion, bool echo)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();

            // Throws if the info call fails or a nonzero version does not exist, so no entry is
            // created in that case.
            var documentInfo = await GetDocumentInfo(documentId, documentNum, documentVersion, echo, isAttachment: false);

            if (!documentFunctions.ValidFileExtension(documentInfo.Attributes.Ext, documentId))
            {
                logger.Debug("Unable to download document due to invalid extension");
                return new { reason = "Unable to download due to bad extension." };
            }

            LocalDocument newLocalDoc = documentFunctions.CreateNewLocalDocument(localDocList, documentId, documentVersion, documentInfo);
            // The key comes from documentManager here, while Open and Forget build keys through
            // the list.
            string key = documentManager.CreateDocumentKey(documentId, documentNum, documentVersion);

            logger.Debug("Checking if " + documentInfo.Attributes.Name + " can be echoed");
            // When an existing local copy can be served, no download happens and its location is
            // returned.
            if (CanEchoDocument(localDocList, newLocalDoc))
            {
                logger.Debug("Able to echo " + documentInfo.Attributes.Name);
                return new { location = newLocalDoc.Location };
            }

            try
            {
                // Downloads with overwrite on, so a file already at the target path is replaced.
                apiClient.Document.Download(newLocalDoc.Location, documentId, documentVersion, documentNum, overwrite: true);
            }
            catch (Exception e)
            {
                logger.Error(e, "Document Download call failed for " + newLocalDoc.Location);
                throw;
            }
            File.SetCreationTime(newLocalDoc.Location, DateTime.UtcNow);
            // Write time is set to the created time so that CanEchoDocument can later treat equal
            // created and write times as unedited since download.
            File.SetLastWriteTimeUtc(newLocalDoc.Location, mileVioFunctionality.GetCreatedTime(newLocalDoc.Location));
            // Stamps the file with its document id and version.
            mileVioFunctionality.WriteExtendedAttributes(newLocalDoc.Location, newLocalDoc.Info.DocId, newLocalDoc.Version.ToString());

            // TryAdd keeps any entry that CanEchoDocument left under this key.
            documentManager.GetDocumentsFromCurrentDocumentList().TryAdd(key, newLocalDoc);
            documentManager.Save();

            logger.Debug($"Document Download call succeeded for {newLocalDoc.Location}. {newLocalDoc.Location} was added to the Local Document List");
            return new { location = newLocalDoc.Location };
        }

        private async Task<object> DownloadAttachment(string documentId, int documentNum, int documentVersion, string attachmentId)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();

            // Attachments always fetch info with echo off and skip the version existence check.
            DocumentModel response = await GetDocumentInfo(documentId, documentNum, documentVersion, false, isAttachment: true);
            if (!documentFunctions.ValidFileExtension(response.Attributes.Ext, documentId))
            {
                return new { reason = "Unable to download due to bad extension." };
            }

            // When the server lists attachments, the model is narrowed to the requested one; a
            // null result means the id was not found.
            if (response.DocumentAttachments != null)
            {
                response = documentFunctions.SetAttachmentInfo(response, documentId, documentNum, documentVersion, attachmentId);
                if (response == null)
                {
                    logger.Debug("Attempted to download attachment with bad id.");
                    return new { reason = "Unable to download due to bad attachment id." };
                }
            }

            var key = documentManager.CreateAttachmentKey(documentId, documentNum, documentVersion, attachmentId);
            // Uses the envelope id from the narrowed model, which may differ from the caller's
            // documentId.
            LocalDocument localDoc = documentFunctions.CreateNewLocalDocument(localDocList, response.EnvId, documentVersion, response, true);
            if (CanEchoDocument(localDocList, localDoc, attachmentId))
            {
                return new { location = localDoc.Location };
            }
            try
            {
                apiClient.Document.DownloadAttachment(localDoc.Location, documentId, attachmentId, documentNum, documentVersion);
            }
            catch (Exception e)
            {
                logger.Error(e, "Document Download call failed for " + localDoc.Location);
                throw;
            }
            File.SetCreationTime(localDoc.Location, DateTime.UtcNow);
            // Write time is copied from creation time so that both match, as in DownloadDocument.
            File.SetLastWriteTimeUtc(localDoc.Location, File.GetCreationTimeUtc(localDoc.Location));

            localDocList.Documents.TryAdd(key, localDoc);
            documentManager.Save();

            logger.Debug($"Document Download call succeeded for {localDoc.Location}. {localDoc.Location} was added to the Local Document List");
            return new { location = localDoc.Location };
        }

        /// <summary>
        /// Returns true when an existing local copy can be served instead of downloading to
        /// newLocalDoc.Location. Along the way it may drop stale entries, rename the local file to
        /// the server's current name, or move a conflicting copy aside to ".old".
        /// </summary>
        private bool CanEchoDocument(LocalDocumentList localDocList, LocalDocument newLocalDoc, string attachmentId = null)
        {
            LocalDocument localDoc;
            try
            {
                if (!newLocalDoc.IsAttachment)
                {
                    localDoc = localDocList.GetDocument(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version);
                }
                else
                {
                    localDoc = localDocList.GetDocument(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version, attachmentId);
                }

                // An entry whose file has vanished is removed and treated as absent, so the
                // download path is taken.
                if (localDoc != null && !File.Exists(localDoc.Location))
                {
                    DeleteDocumentFromLocalList(localDoc, localDoc.EnvId, new { num = localDoc.DocNum, ver = localDoc.Version, attachmentId = attachmentId });
                    localDoc = null;
                }

                if (localDoc != null)
                {
                    // The cached entry takes the fresh server status before any decision is made.
                    localDoc.Info.Status = newLocalDoc.Info.Status;
                }

                bool renamed = false;
                if (localDoc != null && newLocalDoc != null && localDoc.Location != newLocalDoc.Location)
                {
                    try
                    {
                        // renamed is set before the move, so a move that fails with IOException
                        // still counts as renamed below.
                        renamed = true;
                        File.Move(localDoc.Location, newLocalDoc.Location);
                    }
                    catch (IOException)
                    {
                        // This could happen if the filename on the server side has illegal characters, we don't want a simple name change to do this
                        // An exception does not need to be raised
                        logger.Debug(newLocalDoc.Location + " can not be renamed");
                    }
                }
                // An open, unrenamed local file is never replaced; the echoed copy is served as
                // is.
                if (localDoc != null && fileManager.IsOpen(newLocalDoc.Location) && !renamed)
                {
                    logger.Debug(newLocalDoc.Location + " is currently open.  The echoed copy will be used.");
                    return true;
                }
                else if (localDoc != null && File.Exists(newLocalDoc.Location))
                {
                    // Any existing attachment file is reused without comparing times.
                    if (newLocalDoc.IsAttachment)
                        return true;

                    DateTime localLastModifiedTime = File.GetLastWriteTimeUtc(newLocalDoc.Location);
                    DateTime localCreateTime = mileVioFunctionality.GetCreatedTime(newLocalDoc.Location);
                    localDoc.Echoed = false;
                    // Cached server Modified is later than the local write time, so local edits
                    // were already uploaded. For example, server 10:05 and local 10:00 lands here:
                    // the copy is reused if the server is unchanged and no rename occurred,
                    // otherwise the entry is dropped so the download replaces it.
                    if (localDoc.Info.Attributes.Modified > localLastModifiedTime)
                    {
                        logger.Debug(newLocalDoc.Location + " changes on local machine were already uploaded.  Safe to replace.");
                        if (newLocalDoc.Info.Attributes.Modified == localDoc.Info.Attributes.Modified && !renamed)
                        {
                            logger.Debug(newLocalDoc.Location + " on local machine is same as server version.");
                            return true;
                        }
                        else
                        {
                            logger.Debug(newLocalDoc.Location + " on local machine is older than server version.");
                            localDocList.Documents.TryRemove(documentManager.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out _);
                            documentManager.Save();
                        }
                    }
                    else if (localCreateTime.Equals(localLastModifiedTime))
                    {
                        if (newLocalDoc.Info.Attributes.Modified == localDoc.Info.Attributes.Modified && !renamed)
                        {
                            logger.Debug(newLocalDoc.Location + " on local machine is same as server version.");
                            return true;
                        }
                        else
                        {
                            logger.Debug(newLocalDoc.Location + " on local machine is older than server version.");
                            localDocList.Documents.TryRemove(documentManager.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out _);
                            documentManager.Save();
                        }
                    }
                    else if (renamed)
                    {
                        logger.Debug(newLocalDoc.Location + " on local machine is newer than server version, and it was renamed");
                        localDocList.Documents.TryRemove(documentManager.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out _);
                        documentManager.Save();
                    }
                    else if (newLocalDoc.Info.Attributes.Modified == localDoc.Info.Attributes.Modified)
                    {
                        logger.Debug(newLocalDoc.Location + " on local machine is newer than server version, but no server changes have been made.");
                        return true;
                    }
                    else
                    {
                        // The local copy is moved aside so the server version is downloaded.
                        logger.Debug(newLocalDoc.Location + " on local machine has been modified on both the local machine and the server");
                        // Both sides changed: the local file is moved to its list location plus
                        // ".old", e.g. "report.docx" becomes "report.docx.old", and false makes
                        // the caller download the server copy.
                        string newFile = localDocList.GetFileLocation(localDoc) + ".old";
                        File.Move(localDoc.Location, newFile);
                        return false;
                    }
                }
                else
                {
                    // No usable local copy: any entry under the new document's key is cleared so
                    // the caller's TryAdd can store the fresh one.
                    localDocList.Documents.TryRemove(documentManager.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out _);
                    documentManager.Save();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to determine Echo state.");
                throw;
            }

            return false;
        }

        private async Task<DocumentModel> GetDocumentInfo(string documentId, int documentNum, int documentVersion, bool echo, bool isAttachment)
        {
            DocumentModel documentInfo;
            try
            {
                var optionalAttributes = new List<OptionalAttributes>() 
                {
                    OptionalAttributes.Validity,                     // 256
                    OptionalAttributes.Status,                       // 16384
                    OptionalAttributes.AttributesDlpLastCheckedTime, // 1048576
                    OptionalAttributes.Versions,                     // 512
                };

                // Attachments need attachment data so DownloadAttachment can pick the requested
                // one.
                if (isAttachment)
                {
                    optionalAttributes.Add(OptionalAttributes.Attachments);                // 1
                    optionalAttributes.Add(OptionalAttributes.Attributes_FileAttachments); // 131072
                }
                if (echo)
                {
                    optionalAttributes.Add(OptionalAttributes.CreateInWorkspace);             // 4096
                }

                documentInfo = await apiClient.Document.GetDocumentInfo($"{documentId}|{documentNum}", optionalAttributes);

                // Version 0 and attachments skip the existence check. Any other version missing
                // from the server's list fails the request.
                if (documentVersion != 0 && !isAttachment)
                {
                    if (!documentInfo.Versions.Versions.Where(v => v.Number == documentVersion).Any())
                    {
                        // The generic exception is logged and rethrown by the catch below like any
                        // API failure.
                        throw new Exception("The version requested doesn't exist.");
                    }
                }

            }
            catch (Exception e)
            {
                logger.Error(e, "Document Download call failed, document: " + documentId + ".");
                throw;
            }

            return documentInfo;
        }

        /// <summary>
        /// args is dynamic and must carry num and ver, plus attachmentId for attachments. It
        /// returns whether the key was present and saves the list in either case.
        /// </summary>
        private bool DeleteDocumentFromLocalList(LocalDocument doc, string docEnv, dynamic args)
        {
            LocalDocumentList localDocList = documentManager.GetCurrentDocumentList();
            bool result;
            string key;
            if (doc.IsAttachment)
            {
                key = localDocList.CreateAttachmentKey(docEnv, args.num, args.ver, args.attachmentId);
                result = localDocList.Documents.TryRemove(key, out _);
            }
            else
            {
                key = localDocList.CreateDocumentKey(docEnv, args.num, args.ver);
                result = localDocList.Documents.TryRemove(key, out _);
            }
            documentManager.Save();
            logger.Debug(doc.Info.Attributes.Name + " was deleted and removed from Local Document List");
            return result;
        }

        private string GetEmailAttachmentName(string path, string pattern, string documentId, string versionAndSubversion,
            string versionName)
        {
            string fileName = null;
            // Greedy match up to the last space followed by a dddd-dddd-dddd group, so "Budget
            // 1234-5678-9012" yields "Budget". Names without that suffix are used whole.
            var regex = new Regex(@"^(?<fileName>[\s\S]+) (\d{4}-\d{4}-\d{4})", RegexOptions.IgnoreCase);
            string oldFileName = Path.GetFileNameWithoutExtension(path);
            GroupCollection groups = regex.Match(oldFileName).Groups;
            if (groups["fileName"].Success)
            {
                fileName = groups["fileName"].Value;
            }
            else
            {
                fileName = oldFileName;
            }

            // Without a pattern, the cleaned name keeps the original extension.
            if (string.IsNullOrEmpty(pattern))
            {
                return fileName + Path.GetExtension(path);
            }

            //mind the replacements order. avoid using versionName|subversion as a prefix in pattern 
            string name = pattern.Replace(DocumentNameMacros, fileName)
                .Replace(DocumentIdMacros, documentId)
                .Replace(DocumentVersionNameMacros, versionName ?? string.Empty)
                .Replace(DocumentSubVersionMacros, versionAndSubversion)
                .Replace(DocumentVersionMacros, versionAndSubversion.Split('.')[0]);
            // With pattern "%n v%v (%vn)", label "3.2" and version name "Final", this gives
            // "Budget v3 (Final)", and the extension is then appended.
            return name + Path.GetExtension(path);
        }

        /// <summary>
        /// Delete callback for the DLP manager. It passes only number and version and turns any
        /// failure into false, so the manager never sees an exception.
        /// </summary>
        private bool DeleteDLPDocument(LocalDocument document)
        {
            var args = new
            {
                num = document.DocNum,
                ver = document.Version
            };

            try
            {
                return this.DeleteDocument(document, document.EnvId, args);
            }
            catch
            {
                return false;
            }
        }

        private bool DeleteDocument(LocalDocument doc, string docEnv, dynamic args)
        {
            try
            {
                // Attributes are cleared first so a read-only file can be deleted. The list entry
                // is removed only after the file is gone.
                File.SetAttributes(doc.Location, FileAttributes.Normal);
                File.Delete(doc.Location);

                return this.DeleteDocumentFromLocalList(doc, docEnv, args);
            }
            catch (Exception e)
            {
                // Access denied on a just-uploaded new document still removes the entry and
                // reports true, leaving the file on disk. The message runs on a background task so
                // this call returns without waiting for it.
                if (e is UnauthorizedAccessException && doc.NewDocumentUploaded) //Linux/Mac doesn't provide the ability to grant access to the file
                {
                    logger.Error(e, doc.Info.Attributes.Name + " was not deleted with IOException exception.");

                    // remove entry from the list for a new file, because it has just been uploaded
                    this.DeleteDocumentFromLocalList(doc, docEnv, args);

                    _ = Task.Run(() =>
                      {
                          mileVioFunctionality.ShowErrorMessage(Resources.Texts.Resources.FailedToDeleteDocumentMessage);
                      });

                    return true;
                }

                // Any other failure keeps the entry and rethrows to the caller.
                logger.Error(e, doc.Info.Attributes.Name + " was not deleted.");
                throw;
            }
        }
        #endregion Privates
    }
}
