/*
 * Reads the request's API host, host schema and local document list from the Nancy context and
 * lazily builds one API client per module instance from them.
 */
using Nancy;
using VallaRel;
using callaTix.Models;
using Serilog;
using System.Collections.Concurrent;


namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {

        #region macros

        private const string DOCUMENT_NAME_MACROS = "%n";
        private const string DOCUMENT_ID_MACROS = "%i";
        private const string DOCUMENT_VERSION_MACROS = "%v";
        /// <summary>
        /// "%v" is a prefix of "%vs" and "%vn", so a plain substring replace of "%v" also hits
        /// those two tokens.
        /// </summary>
        private const string DOCUMENT_SUBVERSION_MACROS = "%vs";
        private const string DOCUMENT_VERSION_NAME_MACROS = "%vn";

        #endregion
        #region properties

        public string ApiHost => Context.Items["Api-Host"] as string;
        /// <summary>
        /// Direct cast rather than "as", so a stored value of another type throws here instead of
        /// yielding null.
        /// </summary>
        public Schema ApiHostSchema => (Schema)Context.Items["Api-Host-Schema"];
        public LocalDocumentList LocalDocList => Context.Items["LocalDocumentList"] as LocalDocumentList;
        internal API Api
        {
            get
            {
                if (mApi is null)
                {
                    // Built once from the stored token and the host values above; later calls
                    // reuse this instance.
                    mApi = new API(Delegates.GetStoredAccessToken(), ApiHost, Delegates.MileVioVersionInfo(), ApiHostSchema);
                    // Assigned through the type, so the login callback is shared by every API
                    // instance.
                    API.ShowLoginForm = (tryObtainToken) => Delegates.ShowLoginForm(tryObtainToken);
                }
                return mApi;
            }
        }
        #endregion
        #region data
        private API mApi;
        #endregion
    }
}
