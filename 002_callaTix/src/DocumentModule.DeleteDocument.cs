/*
 * Deletes a local document's file from disk, removes its entry from the shared local document list
 * under a key built from the route arguments, then saves the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nancy;
using Nancy.Security;
using Nancy.ModelBinding;
using Serilog;
using callaTix.Models;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
        private bool DeleteDocument(LocalDocumentList LocalDocListObject, LocalDocument doc, string docEnv, dynamic args)
        {
            try
            {
                // Clearing the attributes first lets File.Delete succeed on a read-only file,
                // which would otherwise throw.
                File.SetAttributes(doc.Location, FileAttributes.Normal);
                File.Delete(doc.Location);
                LocalDocument removedDoc;

                bool removeResult;
                // Attachments are keyed by environment, number, version and attachment id, while
                // ordinary documents leave out the attachment id.
                if (doc.IsAttachment)
                {
                    removeResult = LocalDocListObject.Documents.TryRemove(LocalDocumentList.CreateAttachmentKey(docEnv, args.num, args.ver, args.attachmentId), out removedDoc);
                }
                else
                {
                    string docKey = LocalDocumentList.CreateDocumentKey(docEnv, args.num, args.ver);
                    removeResult = LocalDocListObject.Documents.TryRemove(docKey, out removedDoc);
                }
                // The list is saved even when TryRemove found no entry, so the returned bool only
                // reports whether that entry existed.
                LocalDocumentList.Save();
                Log.Debug("{document} was deleted and removed from Local Document List", doc.Info.Attributes.Name);
                return removeResult;
            }
            catch (Exception ex)
            {
                // If the file deletion fails, the list is left untouched, and the exception is
                // logged and rethrown to the caller.
                Log.Error(ex, doc.Info.Attributes.Name + " was not deleted.");
                throw;
            }
        }
    }
}
