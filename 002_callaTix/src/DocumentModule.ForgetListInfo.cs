/*
 * Handles three requests on the local document list: Forget drops one entry and saves the list,
 * List returns every entry as JSON, and Info returns one entry. Forget reads its identifiers from
 * the posted form, while Info reads them from route arguments.
 */
using Nancy;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using callaTix.Models;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
        private dynamic Forget(dynamic args)
        {
            Log.Debug("Document Forget call was received");
            var docId = ((string) Request.Form.doc).Trim();
            var attachmentId = (string)Request.Form.attachmentId;
            int documentNumber;
            int versionId;
            string docKey;
            // A blank attachment id selects a plain document key; otherwise the key also includes
            // the trimmed attachment id.
            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                documentNumber = int.Parse(Request.Form.num);
                versionId = int.Parse(Request.Form.ver);
                docKey = LocalDocumentList.CreateDocumentKey(docId, documentNumber, versionId);
            }
            else
            {
                attachmentId = attachmentId.Trim();
                // Only attachments may omit the version, which then defaults to 0; a missing or
                // non-numeric num still makes int.Parse throw.
                if (Request.Form.ver == null)
                    versionId = 0;
                else
                    versionId = int.Parse(Request.Form.ver);
                documentNumber = int.Parse(Request.Form.num);
                docKey = LocalDocumentList.CreateAttachmentKey(docId, documentNumber, versionId, attachmentId);
            }
            var localDoc = LocalDocList.GetDocument(docId, documentNumber, versionId, attachmentId);
            if (localDoc == null)
            {
                Log.Error("Document is not in the local document list, nothing to forget.");
                // A document that is already absent counts as forgotten, so the call reports
                // success.
                return new { success = true };
            }
            // Resets the file's attributes to Normal, clearing flags such as read-only, before the
            // entry is dropped.
            File.SetAttributes(localDoc.Location,FileAttributes.Normal);
            var removed = LocalDocList.Documents.TryRemove(docKey, out var _);
            // The list is saved even when TryRemove found no entry.
            LocalDocumentList.Save();
            Log.Debug("{document} was forgotten and removed from Local Document List", localDoc.Location);
            // success is false when the key built above matched no stored entry.
            return new { success = removed };
        }

        private string List(dynamic args)
        {
            Log.Debug("Document List call was received");
            return JsonConvert.SerializeObject(LocalDocList.Documents.Values);
        }

        private LocalDocument Info(dynamic args)
        {
            Log.Debug("Document Info call was received");
            var docId = ((string) args.doc).Trim();
            LocalDocument localDoc = LocalDocList.GetDocument(docId, args.num, args.ver);
            if (localDoc == null)
            {
                Log.Error("Document is not in the local document list");
                // Unlike Forget, a missing document here is an error.
                throw new ArgumentException("Document not in local document list");
            }

            Log.Debug("Document Info call succeeded for {document}", localDoc.Info.Attributes.Name);
            return localDoc;
        }
    }
}
