/*
 * Maps HTTP requests under /document to this module's document methods. POSTs to the bare path
 * share one URL and are told apart by the form field "action", compared after trimming and
 * ignoring case, while other routes carry their arguments in the path. Each registration's last
 * argument is a route name.
 */
using Nancy;
using Serilog;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {

        /// <summary>
        /// The base path prefixes every route below, so "/email" answers at /document/email.
        /// </summary>
        public DocumentModule() : base("/document")
        {

            // An action of " Download " or "DOWNLOAD" matches here; among POSTs to the same path,
            // a route is only chosen when its condition holds for the request.
            Post("", async args => await Download(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("download", StringComparison.InvariantCultureIgnoreCase), "Document Download");

            Post("", async args => await Upload(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("upload", StringComparison.InvariantCultureIgnoreCase), "Document Upload");

            Post("", args => SelectForImport(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("selectforimport", StringComparison.InvariantCultureIgnoreCase), "Select for Import");
            
            Post("/email", args => Email(args), ctx => true, "Send Email");

            Post("", args => CreateFile(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("createfile", StringComparison.InvariantCultureIgnoreCase), "Create File");

            Get("/filetypes", args => FileTypes(args), ctx => true, "File types");
            
            Post("", args => PrintFile(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("print", StringComparison.InvariantCultureIgnoreCase), "Print Document");

            Post("", args => Open(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("open", StringComparison.InvariantCultureIgnoreCase), "Open Document");

            // A segment such as "report|3|2" is split at the literal pipes into doc, num and ver;
            // num and ver must parse as integers or the route does not match.
            Get("/{doc}|{num:int}|{ver:int}/opentime", args => DocumentOpened(args), ctx => true, "Document last opened");

            Get("/{doc}|{num:int}|{ver:int}/isopen", args => DocumentIsOpen(args), ctx => true, "Document is open");

            // The extra attachmentId segment sits between doc and the number and version, and the
            // request goes to the same method as the plain document route.
            Get("/{doc}/{attachmentId}|{num:int}|{ver:int}/isopen", args => DocumentIsOpen(args), ctx => true, "Document attachment is open");
            
            Get("/{doc}|{num:int}|{ver:int}/lastmodtime", args => LastModified(args), ctx => true, "Document last modified");

            Get("/{doc}|{num:int}|{ver:int}/size", args => Size(args), ctx => true, "Document size");

            // Attachment and whole-document deletes share the Delete method and differ only by the
            // attachmentId segment.
            Delete("/{doc}/{attachmentId}|{num:int}|{ver:int}", args => Delete(args), ctx => true, "Delete Version Attachment");
            
            Delete("/{doc}|{num:int}|{ver:int}", args => Delete(args), ctx => true, "Delete Document");

            Post("", args => Forget(args), ctx => ((string)ctx.Request.Form.action).Trim().Equals("forget", StringComparison.InvariantCultureIgnoreCase), "Forget Document");

            Post("/forgetpaths", args => ForgetPaths(args), ctx => true, "Forget Paths");

            Get("", args => List(args), ctx => true, "Document List");

            Get("/{doc}|{num:int}|{ver:int}", args => Info(args), ctx => true, "Document Information");
        }
    }
}
