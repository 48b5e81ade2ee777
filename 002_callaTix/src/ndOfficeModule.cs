/*
 * Exposes two routes under "/ndoffice" that let a web client have the desktop side open a document
 * with ndOffice, or ask whether a file extension is supported. A POST whose form action is "open"
 * reads the document id, number, version and open mode. When ndOffice is available, it checks the
 * request's User header against the ndOffice login before handing off to
 * Delegates.OpenWithNdOffice. A GET with an ext query looks the extension up in a static set
 * shared by all requests, which is extended once per process with the extensions from
 * Delegates.ndOfficeExtensionList.
 */
using Nancy;
using VallaRel;
using callaTix.Models;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace callaTix
{
    public sealed class ndOfficeModule : NancyModule
    {
        #region Definitions
        private API mApi;
        #endregion

        #region Class Properties
        public string ApiHost { get { return Context.Items["Api-Host"] as string; } }

        public Schema ApiHostSchema { get { return (Schema)Context.Items["Api-Host-Schema"]; } }

        public LocalDocumentList LocalDocList { get { return Context.Items["LocalDocumentList"] as LocalDocumentList; } }
        #endregion

        #region Del Vars
        #endregion

        #region Instance Properties
        /// <summary>
        /// Created on first access for each module instance, from the per-request Context.Items
        /// values; each creation also replaces the static API.ShowLoginForm callback.
        /// </summary>
        internal API Api
        {
            get
            {
                if (mApi is null)
                {
                    mApi = new API(Delegates.GetStoredAccessToken(), ApiHost, Delegates.MileVioVersionInfo(), ApiHostSchema);
                    API.ShowLoginForm = (tryObtainToken) => Delegates.ShowLoginForm(tryObtainToken);
                }

                return mApi;
            }
        }
        #endregion

        #region Constructor
        public ndOfficeModule() : base("/ndoffice")
        {
            // Matches only when the form field action equals "open", ignoring case.
            Post("", args => Open(args), ctx => ((string)ctx.Request.Form.action).Equals("open", StringComparison.InvariantCultureIgnoreCase), "ndOffice Open");
            // Matches only when the ext query value is non-empty.
            Get("", args => CanOpen(args), ctx => !string.IsNullOrEmpty(ctx.Request.Query.ext), "ndOffice Valid Extension");
        }
        #endregion

        #region Private Methods

        // Opens a document using ndOffice.
        private object Open(object arg)
        {
            Log.Debug("ndOffice Open call was made");
            string doc = Request.Form.doc;
            // These parses run before either try block, so non-numeric values throw out of Open
            // instead of returning false.
            int num = int.Parse(Request.Form.num);
            int ver = int.Parse(Request.Form.ver);
            NdOfficeAction action;
            // An openMode of 1 means Open; any other value, such as 0 or 2, means Edit.
            if (int.Parse(Request.Form.openMode) == 1) action = NdOfficeAction.Open;
            else action = NdOfficeAction.Edit;
            try
            {
                string user = Request.Headers["User"].FirstOrDefault();
                // The user check runs only when ndOffice is available; otherwise the open goes
                // ahead without it.
                if (Delegates.ndOfficeAvailable() && !Delegates.CheckLogin(user))
                {
                    Log.Error("User from web is not equals to ndOffice`s user.");
                    Delegates.ShowInvalidNdOfficeUserErrorMessage();
                    return new ResultResponse<bool>(false);
                }
            }
            catch(Exception e)
            {
                Log.Error(e, "User from web is not equals to ndOffice`s user.");
                Delegates.ShowInvalidNdOfficeUserErrorMessage();
                return new ResultResponse<bool>(false);
            }
            try
            {
                Log.Debug("ndOffice Open - {doc}, {num}, {ver}, {action}", doc, num, ver, action);
                return new ResultResponse<bool>(Delegates.OpenWithNdOffice(doc, num, ver, action));
            }
            catch (Exception e)
            {
                Log.Error(e, "Error opening file with ndOffice.");
                return new ResultResponse<bool>(false);
            }
        }

        /// <summary>
        /// Uses the default string comparer, so lookups are case-sensitive: "DOCX" does not match
        /// "docx".
        /// </summary>
        private static readonly SortedSet<string> VALID_EXTENSIONS = new SortedSet<string>(new[]
        {  "csv", "dif", "doc", "dochtml", "docm", "docx", "docxml", "dot", "dothtml", "dotm", "dotx", "dqy", "eml", "hol", "ics", "iqy", "msg", "odc", "odp", "ods", "odt", "oft", "pot", "pothtml", "potm", "potx", "ppa",
            "ppam", "pps", "ppsm", "ppsx", "ppt", "ppthtml", "pptm", "pptx", "pptxml", "pst", "pwz", "rtf", "sldm", "sldx", "slk", "slw", "thmx", "vcf", "vcs", "wbk", "wiz", "xla", "xlam", "xlb", "xlc", "xlk", "xll",
            "xlm", "xls", "xlsb", "xlshtml", "xlsm", "xlsx", "xlt","xlthtml", "xltm", "xltx", "xlw", "xnk"
        });

        /// <summary>
        /// Set after the first CanOpen call merges the delegate's extensions, so the merge happens
        /// once per process.
        /// </summary>
        private static bool registryValuesAdded;

        private object CanOpen(object args)
        {
            Log.Debug("ndOffice CanOpen call was made");
            // The lock covers both the one-time merge and the lookup, because concurrent requests
            // share the static SortedSet.
            lock (VALID_EXTENSIONS)
            {
                if(!registryValuesAdded)
                {
                    foreach(string ext in Delegates.ndOfficeExtensionList())
                    {
                        VALID_EXTENSIONS.Add(ext);
                    }
                    registryValuesAdded = true;
                }
                return new ValueResponse<object>((object)VALID_EXTENSIONS.Contains(Request.Query.ext));
            }
        }
        #endregion

        #region Package Methods
        #endregion
    }
}
