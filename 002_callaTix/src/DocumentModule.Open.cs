/*
 * Opens a locally tracked document or attachment on request. It builds a lookup key from the
 * posted form fields, finds the entry in the local document list, and rejects entries that are not
 * downloaded or have a prohibited extension. Unless the file is already open, it sets the file's
 * read-only attribute from the open mode, stamps the open time, saves the list and launches the
 * file with the shell's default program. It then registers a deletion callback with the DLP
 * manager and asks it to track changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Nancy;
using VallaRel;
using callaTix.Models;
using Serilog;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
        private object Open(dynamic arg)
        {
            Log.Debug("Document Open call was received");
            string doc = ((string)Request.Form.doc).Trim();
            string attachmentId = Request.Form.attachmentId;

            // int.Parse throws on a missing or non-numeric num, so a malformed request fails
            // before any lookup.
            int docNumber = int.Parse(Request.Form.num);

            int openMode = Request.Form.openMode;

            string key;
            // Without an attachment id the key is a plain document key, which requires a version;
            // an attachment with no posted version falls back to version 0.
            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                int ver = int.Parse(Request.Form.ver);
                key = LocalDocumentList.CreateDocumentKey(doc, docNumber, ver);
            }
            else
            {
                attachmentId = attachmentId.Trim();
                if (Request.Form.ver == null)
                {
                    key = LocalDocumentList
                        .CreateAttachmentKey(doc, docNumber, 0, attachmentId);
                }
                else
                {
                    int ver = int.Parse(Request.Form.ver);
                    key = LocalDocumentList
                        .CreateAttachmentKey(doc, docNumber, ver, attachmentId);
                }
            }

            // Only entries already in the list can be opened, and the lookup uses the exact key
            // built above.
            if (!LocalDocList.Documents.TryGetValue(key, out LocalDocument value))
            {
                // NOTE: Until we get the logic to automatically update this list, we can't simply
                // open any file and should raise an error because we don't know how well we have
                // it tracked
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in list");
            }

            if (string.IsNullOrWhiteSpace(value.Location))
            {
                Log.Error("Document is not downloaded, but is in local document list");
                throw new ArgumentException("Document not downloaded");
            }

            // doing some additional file type checking just to be safe
            if (HelperFunctions.EndsInProhibitedExtension(value.Location))
            {
                Log.Error("Attempted to Open file with bad extension, file {location}", value.Location);
                // Unlike the missing-entry cases above, a bad extension returns a failure result
                // instead of throwing.
                return new { success = false };
            }

            // Don't try to open it again if the file is already open
            if (!Delegates.IsOpen(value.Location))
            {
                try
                {
                    var info = new ProcessStartInfo { FileName = value.Location, UseShellExecute = true };

                    // empty string opens the default program for the path
                    info.Verb = "";

                    // Mode 1 makes the file read-only on disk; any other value resets it to
                    // Normal, clearing a read-only flag left by an earlier open.
                    if (openMode == 1)
                    {
                        value.ReadOnly = true;
                        File.SetAttributes(value.Location, FileAttributes.ReadOnly);
                    }
                    else
                    {
                        value.ReadOnly = false;
                        File.SetAttributes(value.Location, FileAttributes.Normal);
                    }

                    value.Opened = DateTime.UtcNow;

                    // The list is saved before the process starts, so the new attributes and open
                    // time stay recorded even if the launch throws.
                    LocalDocumentList.Save();
                    Process.Start(info);
                }
                catch (Exception ex)
                {
                    Delegates.ShowErrorMessage(ex.Message);
                    Log.Error("Unable to open document {location} with exception: {exception}\nStackTrace: {stack}", value.Location, ex.Message, ex.StackTrace);
                    return new { success = false };
                }
            }

            // This is reached even when the file was already open, so tracking is requested on
            // every successful call.
            DLPManager.InitDLPManager(new DLPManager.DeleteDLPDocument(DeleteDLPDocument));

            DLPManager.StartTrackingChangesIfNeeded(value, LocalDocList, Api);

            Log.Debug("Document Open call succeeded");

            return new { success = true };
        }

        private bool DeleteDLPDocument(LocalDocument document, LocalDocumentList LocalDocListObject)
        {
            dynamic args = new
            {
                num = document.DocNum,
                ver = document.Version
            };

            try
            {
                // Any exception from the delete is turned into a false result.
                return DeleteDocument(LocalDocListObject, document, document.EnvId, args);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
