/*
 * Serves a form-posted download of either a regular document or one of its attachments, and
 * answers with the local file path wrapped in a success response. Download reads and normalizes
 * the form fields, then routes to DownloadDocument or DownloadAttachment. Both fetch the document
 * info, check the extension, build a LocalDocument and ask CanEchoDocument whether an existing
 * local copy can be returned instead of fetching again. Only when it says no do they call the API,
 * set file timestamps, store the entry in the shared LocalDocList and save that list.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Nancy;
using Serilog;
using callaTix.Models;
using VallaRel;
using VallaRel.Models;
using Newtonsoft.Json.Linq;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
        private async Task<object> Download(dynamic args)
        {
            Log.Debug("Document Download call was received");
            // The echo flag goes only to the regular document path; the attachment path always
            // passes false to GetDocumentInfo.
            bool echo = HelperFunctions.echo;

            string doc = Request.Form.doc;
            doc = doc.Trim();

            string attachmentId = Request.Form.attachmentId;
            // Every slash becomes a colon, so "a/b" turns into "a:b" before lookups and key
            // building.
            doc = doc.Replace('/', ':');

            doc = doc.Trim();

            // A missing attachmentId field gives null here, which also selects the regular
            // document path.
            if (String.IsNullOrWhiteSpace(attachmentId))
            {
                Log.Debug("Document Download call for regular document");
                // int.Parse throws if num or ver is missing or not numeric; this path needs both
                // fields.
                int num = int.Parse(Request.Form.num);
                int ver = int.Parse(Request.Form.ver);
                return await DownloadDocument(doc, num, ver, echo);
            }
            else
            {
                Log.Debug("Document Download call for an attachment");
                attachmentId = attachmentId.Trim();
                int num = int.Parse(Request.Form.num);
                // Unlike the regular path, an absent ver falls back to version 0.
                int ver = Request.Form.ver == null ? 0 : int.Parse(Request.Form.ver);
                return await DownloadAttachment(doc, attachmentId, num, ver);
            }
        }

        private async Task<object> DownloadDocument(string doc, int num, int ver, bool echo)
        {
            var info = await GetDocumentInfo(doc, num, ver, echo, false);

            // The extension is checked before any local record is created, so a rejected request
            // leaves LocalDocList untouched.
            if (!DocumentFunctions.ValidFileExtension(info.Attributes.Ext, doc))
            {
                Log.Error("Unable to download document due to invalid extension");
                return new ErrorResponse<string>("Unable to download due to bad extension.");
            }

            // Passes false in the position where the attachment path passes true, matching the
            // IsAttachment checks in CanEchoDocument.
            LocalDocument localDoc = DocumentFunctions.CreateNewLocalDocument(LocalDocList, doc, ver, info, false);

            Log.Debug("Checking if " + info.Attributes.Name + " can be echoed");
            // A true result returns the already-present local file without contacting the API.
            if (CanEchoDocument(LocalDocList, localDoc))
            {
                Log.Debug("Able to echo " + info.Attributes.Name);
                return new SuccessResponse<string>(localDoc.Location);
            }

            try
            {
                // If the API call fails, the exception is rethrown before the list is updated, so
                // no entry is recorded for a failed download.
                await Api.document.Download(localDoc.Location, doc, num, ver, null, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Rest API Download failed for " + localDoc.Location + ".");
                Log.Error("Document Download call failed");
                throw;
            }

            File.SetCreationTime(localDoc.Location, DateTime.UtcNow);
            // Setting the last write time to the value Delegates.GetCreatedTime reports makes
            // created equal modified, which CanEchoDocument later reads as a file that has not
            // been edited since download.
            File.SetLastWriteTimeUtc(localDoc.Location, Delegates.GetCreatedTime(localDoc.Location));
            Delegates.WriteExtendedAttributes(localDoc.Location, localDoc.Info.DocId, localDoc.Version.ToString());
            // The indexer replaces any entry already under this key, for example one that
            // CanEchoDocument kept after moving a file aside.
            LocalDocList.Documents[LocalDocumentList.CreateDocumentKey(doc, num, ver)] = localDoc;
            LocalDocumentList.Save();

            Log.Debug("Document Download call succeeded for {name}. {name} was added to the Local Document List", localDoc.Location);
            return new SuccessResponse<string>(localDoc.Location);
        }

        private async Task<object> DownloadAttachment(String doc, String attachmentId, int num, int ver)
        {
            DocumentModel info = await GetDocumentInfo(doc, num, ver, false, true);

            if (!DocumentFunctions.ValidFileExtension(info.Attributes.Ext, doc))
            {
                return new ErrorResponse<string>("Unable to download due to bad extension.");
            }

            if (info.DocumentAttachments != null)
            {
                // SetAttachmentInfo returns null for an unknown attachment id; when
                // DocumentAttachments is null this check is skipped and the original info is used.
                info = DocumentFunctions.SetAttachmentInfo(info, doc, num, ver, attachmentId);
                if (info == null)
                {
                    Log.Error("Attempted to download attachment with bad id.");
                    return new ErrorResponse<string>("Unable to download due to bad attachment id.");
                }
            }

            // The location is built from info.EnvId rather than the doc string used elsewhere in
            // this method.
            var localDoc = DocumentFunctions.CreateNewLocalDocument(LocalDocList, info.EnvId, ver, info, true);
            if (CanEchoDocument(LocalDocList, localDoc, attachmentId))
            {
                return new SuccessResponse<string>(localDoc.Location);
            }

            try
            {
                await Api.document.DownloadAttachment(localDoc.Location, doc, attachmentId, num, ver);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Rest API Download failed for " + localDoc.Location + ".");
                Log.Error("Document Download call failed");
                throw;
            }

            File.SetCreationTime(localDoc.Location, DateTime.UtcNow);
            // Here the last write time comes from File.GetCreationTimeUtc rather than
            // Delegates.GetCreatedTime.
            File.SetLastWriteTimeUtc(localDoc.Location, File.GetCreationTimeUtc(localDoc.Location));
            string key = LocalDocumentList.CreateAttachmentKey(doc, num, ver, attachmentId);
            // TryAdd keeps any existing entry under the key, so an older record for the same
            // attachment is not overwritten.
            LocalDocList.Documents.TryAdd(key, localDoc);
            LocalDocumentList.Save();

            Log.Debug("Document Download call succeeded for {name}. {name} was added to the Local Document List", localDoc.Location);
            return new SuccessResponse<string>(localDoc.Location);
        }

        /// <summary>
        /// Returns true when the tracked local copy can be handed back as is. Returns false when
        /// the caller must download, usually after dropping the stale entry from LocalDocList.
        /// </summary>
        public static bool CanEchoDocument(LocalDocumentList LocalDocList, LocalDocument newLocalDoc, string attachmentId = null)
        {
            try
            {
                LocalDocument oldLocalDoc;
                if (!newLocalDoc.IsAttachment)
                {
                    // Regular documents are looked up by environment, number and version with no
                    // attachment id; attachments add the id.
                    oldLocalDoc = LocalDocList.GetDocument(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version, null);
                }
                else
                {
                    oldLocalDoc = LocalDocList.GetDocument(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version, attachmentId);
                }

                if (oldLocalDoc != null)
                {
                    // The fresh status is copied onto the tracked entry before any comparison,
                    // whether or not the copy is echoed.
                    oldLocalDoc.Info.Status = newLocalDoc.Info.Status;
                }

                bool renamed = false;
                // When the newly computed path differs from the tracked one, the file is moved to
                // the new path. A failed move leaves renamed false, and later checks treat the
                // file as not moved.
                if (oldLocalDoc != null && newLocalDoc != null && oldLocalDoc.Location != newLocalDoc.Location)
                {
                    try
                    {
                        File.Move(oldLocalDoc.Location, newLocalDoc.Location);
                        renamed = true;
                    }
                    catch (IOException)
                    {
                        Log.Debug("{name} can not be renamed", newLocalDoc.Location);
                    }
                }

                // Specifically handles the case where the document is open in another app
                if (oldLocalDoc != null && Delegates.IsOpen(newLocalDoc.Location) && !renamed)
                {
                    Log.Debug("{name} is currently open.  The echoed copy will be used.", newLocalDoc.Location);
                    return true;
                }

                // Both a tracked entry and a file at the new path are required; otherwise the
                // final else drops the entry and false is returned.
                if (oldLocalDoc != null && File.Exists(newLocalDoc.Location))
                {
                    if (newLocalDoc.IsAttachment)
                    {
                        // Attachments are echoed whenever the file exists; the timestamp checks
                        // below apply only to regular documents.
                        return true;
                    }

                    DateTime localFileModifiedTime = File.GetLastWriteTimeUtc(newLocalDoc.Location);
                    DateTime localFileCreatedTime = Delegates.GetCreatedTime(newLocalDoc.Location);

                    oldLocalDoc.Echoed = false;
                    // A server modified time later than the local write time means local edits
                    // were already uploaded. The copy is reused only if the server time is
                    // unchanged and no move happened.
                    if (oldLocalDoc.Info.Attributes.Modified > localFileModifiedTime)
                    {
                        Log.Debug("{name} changes on local machine were already uploaded.  Safe to replace.", newLocalDoc.Location);
                        if (newLocalDoc.Info.Attributes.Modified == oldLocalDoc.Info.Attributes.Modified && !renamed)
                        {
                            Log.Debug("{name} on local machine is same as server version.", newLocalDoc.Location);
                            return true;
                        }
                        else
                        {
                            Log.Debug("{name} on local machine is older than server version.", newLocalDoc.Location);
                            LocalDocument ignore;
                            // Removing the entry and returning false makes the caller download
                            // again and record a fresh entry.
                            LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out ignore);
                            LocalDocumentList.Save();
                        }
                    }
                    else if (localFileCreatedTime.Equals(localFileModifiedTime))
                    {
                        // The document is new so the modified date should be compared to the 'created' date
                        if (newLocalDoc.Info.Attributes.Modified == oldLocalDoc.Info.Attributes.Modified && !renamed)
                        {
                            Log.Debug("{name} on local machine is same as server version.", newLocalDoc.Location);
                            return true;
                        }
                        else
                        {
                            Log.Debug("{name} on local machine is older than server version.", newLocalDoc.Location);
                            LocalDocument ignore;
                            LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out ignore);
                            LocalDocumentList.Save();
                        }
                    }
                    else if (renamed)
                    {
                        // A moved file that was edited locally is not reused; the entry is dropped
                        // so the download overwrites it at the new path.
                        Log.Debug("{name} on local machine is newer than server version, and it was renamed", newLocalDoc.Location);
                        LocalDocument ignore;
                        LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out ignore);
                        LocalDocumentList.Save();
                    }
                    else
                    {
                        // Local edits are newer, but the server time matches the tracked one, so
                        // nothing changed remotely and the local file wins.
                        if (newLocalDoc.Info.Attributes.Modified == oldLocalDoc.Info.Attributes.Modified)
                        {
                            // The server version wasn't updated since last echo, so we can open the local file.
                            Log.Debug("{name} on local machine is newer than server version, but no server changes have been made.", newLocalDoc.Location);
                            return true;
                        }
                        else
                        {
                            // The user has modified the document locally since the last echo, and someone else uploaded a version from their machine since then.
                            // We can't reliably resolve this so we are going to rename the local copy and echo back the most recent version.
                            Log.Debug("{name} on local machine has been modified on both the local machine and the server", newLocalDoc.Location);

                            // The conflicting local copy gets ".old" appended to its location, for
                            // example "report.docx" becomes "report.docx.old". The entry stays in
                            // the list and is replaced by the caller after the download.
                            string newFileName = LocalDocList.GetFileLocation(oldLocalDoc) + ".old";
                            File.Move(oldLocalDoc.Location, newFileName);

                            string message = "This document was edited on this workstation in offline mode and was also edited on another workstation.  The version edited on this workstation has been moved to " + newFileName + " The official version will be opened.";
                            Delegates.ShowErrorMessage(message);

                            // Returning false after the message makes the caller download the
                            // server version into the now free path.
                            return false;
                        }

                    }
                }
                else
                {
                    LocalDocument ignore;
                    // The key type follows IsAttachment, so attachments are removed with the same
                    // key that DownloadAttachment uses.
                    LocalDocList.Documents.TryRemove(newLocalDoc.IsAttachment ? LocalDocumentList.CreateAttachmentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version, attachmentId) : LocalDocumentList.CreateDocumentKey(newLocalDoc.EnvId, newLocalDoc.DocNum, newLocalDoc.Version), out ignore);
                    LocalDocumentList.Save();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to determine Echo state.");
                // Any failure during the check is logged and passed on to the caller, so neither
                // download method continues.
                throw ex;
            }

            // Every path that removed an entry or found no usable copy ends here, which tells the
            // caller to download.
            return false;
        }
    }
}
