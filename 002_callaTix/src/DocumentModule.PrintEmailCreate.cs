/*
 * Serves document requests from a Nancy module: it fetches document info from the Api with option
 * sets chosen by flags, prints or emails documents held in LocalDocList, creates new files and
 * opens an import selection. Print and Email look documents up in LocalDocList by environment id,
 * number, version and attachment id, then pass the local file locations to Delegates, which does
 * the printing, emailing, creating and selecting. Email also reads cabinet settings and version
 * info through the Api to build attachment names.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.IO;
using Newtonsoft.Json;
using VallaRel;
using VallaRel.Models;
using callaTix.Models;
using Serilog;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace callaTix
{
    /// <summary>
    /// Handles document calls
    /// </summary>
    public sealed partial class DocumentModule : NancyModule
    {
        /// <summary>
        /// Gets the ZentaNor DocumentModel from ZentaNor for the specified doc with the specified options.
        /// </summary>
        /// <param name="doc">envId:docId</param>
        /// <param name="num">Version number</param>
        /// <param name="ver">Version id</param>
        /// <param name="echo">Whether Echo is enabled on the document</param>
        /// <param name="isAttachment">Whether the document is an attachment</param>
        /// <returns>DocumentModel of the document requested</returns>
        async Task<DocumentModel> GetDocumentInfo(string doc, int num, int ver, bool echo, bool isAttachment)
        {
            DocumentModel dm;
            try
            {
                ICollection<string> os = new List<string>();
                // Standard, status, version and location options are always requested, and the
                // flags below add more.
                os = os.Concat(OptionNames.ToNames(OptionalAttributes.StandardAttributes
                    | OptionalAttributes.StatusAttributes
                    | OptionalAttributes.Versions
                    | OptionalAttributes.Locations))
                    .ToList();
                // Attachments also need their attachment count and attachment list.
                if (isAttachment)
                {
                    os = os.Concat(OptionNames.ToNames(
                        OptionalAttributes.AllowAttachmentCount
                        | OptionalAttributes.DocAttachments
                        | OptionalAttributes.Locations))
                        .ToList();
                }
                if (echo)
                {
                    os = os.Concat(OptionNames.ToNames(OptionalAttributes.EchoAllowed
                        | OptionalAttributes.Locations))
                        .ToList();
                }
                // The Api key joins the document and version number with a bar, so doc "E1:42"
                // with num 3 becomes "E1:42|3".
                dm = await Api.document.GetDocumentInfo($"{doc}|{num}", os);
                // A ver of 0 skips the check, and so do attachments. With ver 5 and only versions
                // 1 to 4, this throws, and the catch logs it and rethrows it.
                if (ver != 0 &&
                    !isAttachment &&
                    !dm.Versions.Versions
                    .Where(v => v.Number == ver).Any())
                {
                    throw new Exception("The version requested doesn't exist.");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"GetDocumentInfo call failed, document: {doc}.");
                Log.Error("Document Download call failed");
                // Rethrowing with a bare throw keeps the original stack trace, so callers see the
                // real failure.
                throw;
            }

            return dm;
        }

        IEnumerable<Tuple<string, string>> FileTypes(dynamic arg)
        {
            Log.Debug("Document FileTypes call was received");
            return Delegates.GetFileTypes();
        }

        async Task<dynamic> PrintFile(dynamic args)
        {
            Log.Debug("Document PrintFile call was received");
            // Slashes become colons so that "E1/42" matches the "E1:42" form used in LocalDocList.
            // A non-numeric num, ver or copies makes int.Parse throw.
            string doc = ((string)Request.Form.doc).Trim();
            doc = doc.Replace('/', ':');
            int num = int.Parse((string)Request.Form.num);
            int ver = int.Parse((string)Request.Form.ver);
            int copies = int.Parse((string)Request.Form.copies);
            string batch = (string)Request.Form.batch;

            // Printing passes a null attachment id, so only main documents are looked up.
            LocalDocument ldoc = LocalDocList.GetDocument(doc, num, ver, null);
            if (ldoc == null)
            {
                Log.Debug("Document PrintFile call failed, the document was not in the local document list");
                // A missing document is reported in the response body rather than thrown.
                return new { success=false, message="The document wasn't found in the local document list" };
            }
            dynamic result = Delegates.PrintFile(ldoc.Location, copies, batch);
            Log.Debug("Document PrintFile call succeeded");
            return result;
        }

        object Email(dynamic args)
        {
            Log.Debug("Document Email call was received");
            // Unlike the form-based handlers, Email reads its whole request body as JSON.
            emailObject emailObject = JsonConvert.DeserializeObject<emailObject>(RequestStream.FromStream(Request.Body).AsString());
            List<Document> envirDoc = emailObject.Documents;
            List<EmailAttachment> files = new List<EmailAttachment>();
            NdCabinetSettings settings = null;
            if (envirDoc != null)
            {
                // Cabinet settings come from the first document only and apply to every
                // attachment. If that document isn't local, settings stay null and a null naming
                // pattern is passed on.
                var doc = envirDoc.First();
                LocalDocument ldoc = LocalDocList.GetDocument(doc.envID, doc.docNum, doc.version, doc.attachmentId);
                if (ldoc != null)
                {
                    // .Result blocks until the settings call finishes, because this handler is
                    // synchronous.
                    settings = Api.cabinet.Settings(ldoc.CabinetId).Result;
                }

                foreach (Document docObj in envirDoc)
                {
                    LocalDocument localDoc = LocalDocList.GetDocument(docObj.envID, docObj.docNum, docObj.version, docObj.attachmentId);
                    // One missing document aborts the whole email before Delegates.Email is
                    // called.
                    if (localDoc == null)
                    {
                        Log.Error($"Document is not in the local document list");
                        throw new ArgumentException("Document not in local document list");
                    }

                    string versionName = string.Empty;
                    string labelName = string.Empty;
                    {
                        // If the version lookup fails, or returns null so that reading VerName
                        // throws, the error is logged and both names stay empty. The attachment is
                        // still added.
                        try
                        {
                            // The version of the document (an attachment's EnvId is "{document}/{attachment id}").
                            var vi = Api.document.VersionInfo(docObj.envID, "" + docObj.version)?.Result;
                            versionName = vi.VerName;
                            labelName = vi.versionLabel;
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Could not get document version info  " + e.ToString());
                        }
                    }


                    // Each attachment keeps its local path and gets a display name built from the
                    // cabinet pattern, the doc id and the version label and name.
                    files.Add(new EmailAttachment(localDoc.Location,
                        GetEmailAttachmentName(localDoc.Location, settings?.EmailSettings?.AttachmentNamePattern, localDoc.Info.DocId, labelName, versionName)
                    ));
                }
            }
            // Recipients are joined with a trailing semicolon, so ["a","b"] gives "a;b;". A null
            // To gives an empty string.
            string to = "";
            if (emailObject.To != null)
            {
                foreach (string t in emailObject.To)
                {
                    to += t + ";";
                }
            }
            string subject = emailObject.Subject;
            string html = emailObject.Html;
            string plain = emailObject.Plain;
            dynamic result = Delegates.Email(files, to, subject, html, plain);
            Log.Debug("Document Email call succeeded");
            return result;
        }

        object CreateFile(dynamic args)
        {
            Log.Debug("Document CreateFile call received");
            string ext = ((string)Request.Form.ext).Trim();
            string name = ((string)Request.Form.name).Trim();
            string user = LocalDocList.User;
            string host = LocalDocList.Host;
            // Delegates.CreateFile returns the written file's path, and a blank result counts as
            // failure.
            string written = Delegates.CreateFile(ext, name, user, host);
            if (string.IsNullOrWhiteSpace(written))
            {
                Log.Error("{name} wasn't created", name);
                return new { message="The file wasn't created"};
            }
            Log.Debug("Document CreateFile call succeeded");
            return new { file=written };
        }

        object SelectForImport(dynamic args)
        {
            // TryParse leaves the flag false when the field is missing or not a valid boolean.
            Boolean.TryParse((string)Request.Form.selectFolder, out Boolean selectFolder);
            Boolean.TryParse((string)Request.Form.jsonFormat, out Boolean jsonFormat);
            Log.Debug("SelectForImport call was made, selectFolder: " + selectFolder.ToString());
            // The selection is returned as a JSON string, not as an object for Nancy to serialize.
            string output = JsonConvert.SerializeObject(Delegates.SelectForImport(selectFolder, jsonFormat));
            Log.Debug("SelectForImport call succeeded, selectFolder: " + selectFolder.ToString());
            return output;
        }
    }
}
