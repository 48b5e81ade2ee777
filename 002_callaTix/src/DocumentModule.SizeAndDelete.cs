/*
 * Answers size and delete requests for documents looked up in the local document list by trimmed
 * path, number and version. A missing entry throws ArgumentException. Delete may mark a document
 * as echoed and save the list instead of calling DeleteDocument.
 */
using Nancy;
using Serilog;
using System;
using System.IO;
using callaTix.Models;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {

        private dynamic Size(dynamic args)
        {
            Log.Debug("Document Size call was made");

            LocalDocument doc = LocalDocList.GetDocument(((string)args.doc).Trim(), args.num, args.ver);

            if (doc is null)
            {
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            // Length reads the file at doc.Location on disk, so a missing file throws
            // FileNotFoundException rather than reporting zero.
            FileInfo fileInfo = new FileInfo(doc.Location);

            Log.Debug("Document DocumentOpened call succeeded");
            return new
            {
                size = fileInfo.Length
            };
        }

        private dynamic Delete(dynamic args)
        {
            Log.Debug("Document Delete call was received");

            string docPath = ((string)args.doc).Trim();

            // For attachments, a missing version becomes 0 and a missing number becomes 1 before
            // lookup; ?? keeps any values the request supplied.
            if (!String.IsNullOrWhiteSpace((string)args.attachmentId))
            {
                args.ver = args.ver ?? 0;
                args.num = args.num ?? 1;
            }

            LocalDocument doc = LocalDocList.GetDocument(docPath, args.num, args.ver, args.attachmentId);

            if (doc is null)
            {
                Log.Error("Document is not in the local document list");
                throw new ArgumentException("Document not in local document list");
            }

            //Check if we can just echo the document
            if (!doc.IsAttachment && HelperFunctions.echo && doc.Info.Status != null && doc.Info.Status.Echo
                && doc.DLPProhibited == false)
            {
                // Echoing needs all five checks to pass: not an attachment, global echo on, a
                // status present with Echo set, and no DLP prohibition.
                Log.Debug("Echoing is enabled for {doc}.", doc.Location);
                doc.Echoed = true;
                LocalDocumentList.Save();
                return new { success = true };
            }

            return new { success = (bool)DeleteDocument(LocalDocList, doc, docPath, args) };
        }
    }
}
