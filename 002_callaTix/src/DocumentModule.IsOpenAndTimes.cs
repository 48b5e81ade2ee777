/*
 * Handlers that find a locally held document by its trimmed path, number and version through
 * LocalDocList.GetDocument, then report on its file at doc.Location. When the lookup finds
 * nothing, the handler logs an error and throws ArgumentException instead of returning a result.
 * Each handler returns an anonymous object: whether the file is open, its last access time, or its
 * last write time together with an upload flag.
 */
using callaTix.Models;
using Nancy;
using Nancy.ModelBinding;
using Serilog;
using System;
using System.IO;

namespace callaTix
{
    /// <summary>
    /// Nancy Rest functions for DocumentOpen
    /// </summary>
    public sealed partial class DocumentModule : NancyModule
    {
        private object DocumentIsOpen(dynamic args)
        {
            string path = ((string)args.doc).Trim();
            if (args.ver == null)
            {
                // A null version is replaced with 0 before the lookup, whereas DocumentOpened and
                // LastModified pass args.ver through unchanged.
                args.ver = 0;
            }

            Log.Debug("Document DocumentIsOpen call was made");
            // Of the three handlers, only this lookup also passes args.attachmentId.
            LocalDocument doc = LocalDocList.GetDocument(path, args.num, args.ver, args.attachmentId);
            if (doc == null)
            {
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            Log.Debug("Document DocumentIsOpen call succeeded for {document}", doc.Info.Attributes.Name);
            return new { IsOpen = DocumentFunctions.FileIsOpen(doc.Location) };
        }

        private object DocumentOpened(dynamic args)
        {
            Log.Debug("Document DocumentOpened call was made");
            string path = ((string)args.doc).Trim();

            LocalDocument doc = LocalDocList.GetDocument(path, args.num, args.ver);

            if (doc == null)
            {
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            Log.Debug("Document DocumentOpened call succeeded");
            // The access time is read from the file system in UTC.
            return new { LastAccessed = File.GetLastAccessTimeUtc(doc.Location) };
        }

        private object LastModified(dynamic args)
        {
            Log.Debug("Document LastModified call was made");
            string path = ((string)args.doc).Trim();

            LocalDocument doc = LocalDocList.GetDocument(path, args.num, args.ver);

            if (doc == null)
            {
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            // NeedsUpload decides whether the file must be uploaded, and its answer is returned
            // beside the write time so the caller gets both in one response.
            var needsUpload = DocumentFunctions.NeedsUpload(doc);

            Log.Debug("Document LastModified call succeeded");
            return new { LastModified = File.GetLastWriteTimeUtc(doc.Location), NeedsUpload = needsUpload };
        }
    }
}
