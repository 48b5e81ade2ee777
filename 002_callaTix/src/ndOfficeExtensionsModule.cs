/*
 * Nancy module at "/ndofficeext" that sends each POST to one of four handlers, chosen by the
 * trimmed, case-insensitive form field "action". Both court-filing handlers first require ndOffice
 * to be available and the "User" header to pass Delegates.CheckLogin. CourtFile streams the single
 * chosen file back as an attachment. CourtMultipleFiles returns the chosen paths as text and
 * records them in a static set shared by all module instances. RetrieveFileContent serves only
 * paths already in that set, so it must follow a CourtMultipleFiles call in the same process.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using callaTix.Exceptions;
using callaTix.Models;
using Nancy.Responses;
using Newtonsoft.Json;
using VallaRel;
using Serilog;

namespace callaTix
{
    public sealed class ndOfficeExtensionsModule : Nancy.NancyModule
	{
	    /// <summary>
	    /// Cached per module instance and built lazily by the Api getter.
	    /// </summary>
	    private API mApi;

        /// <summary>
        /// Full paths returned by CourtMultipleFiles, checked by RetrieveFileContent; the byte
        /// value is ignored. Keys compare ignoring case, so "C:\A.pdf" matches "c:\a.pdf", and the
        /// concurrent type lets parallel requests add and read safely.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> CourtFilePaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        private const string NDOFFICE_MUST_BE_INSTALLED = "ndOffice must be installed to use Zentanor Chrome Extension";

        /// <summary>
        /// These read per-request values from Context.Items; the as-casts give null for a value of
        /// another type.
        /// </summary>
        public string ApiHost => Context.Items["Api-Host"] as string;

		public string BrowserAgent => Context.Items["browser-Agent"] as string;

		/// <summary>
		/// Unlike the as-casts around it, this direct cast throws when the stored value is of
		/// another type.
		/// </summary>
		public Schema ApiHostSchema => (Schema)Context.Items["Api-Host-Schema"];

		public LocalDocumentList LocalDocList => Context.Items["LocalDocumentList"] as LocalDocumentList;

        internal API Api
		{
			get
			{
				if (mApi == null)
				{	
					// Built from the stored token, host, version info and schema on first access
					// only.
					mApi = new API(Delegates.GetStoredAccessToken(), ApiHost, Delegates.MileVioVersionInfo(), ApiHostSchema);
				    // ShowLoginForm is static on API, so this assignment reaches every API
				    // instance, not just mApi.
				    API.ShowLoginForm = delegate (bool tryObtainToken)
				    {
				        return Delegates.ShowLoginForm(tryObtainToken);
				    };
				}
				return mApi;
			}		
		}

		public ndOfficeExtensionsModule()
            : base("/ndofficeext")
		{
            // All four routes share the empty path and are told apart only by this condition, so "
            // CourtFile " also matches.
            Post("", args => CourtFile(args.Request), ctx => ((string)ctx.Request.Form.action).Trim().Equals("courtfile", StringComparison.InvariantCultureIgnoreCase), "ndOffice IP Court File");
		    Post("", args => CourtMultipleFiles(args.Request), ctx => ((string)ctx.Request.Form.action).Trim().Equals("courtMultipleFiles", StringComparison.InvariantCultureIgnoreCase), "ndOffice IP Court Files");
            Post("", args => RetrieveFileContent(args.Request), ctx => ((string)ctx.Request.Form.action).Trim().Equals("fileContent", StringComparison.InvariantCultureIgnoreCase), "ndOffice IP Court File Content");
            Post("", args => GetApiVersion(args.Request), ctx => ((string)ctx.Request.Form.action).Trim().Equals("apiVersion", StringComparison.InvariantCultureIgnoreCase), "mileVio API version");
        }

        private object CourtFile(dynamic arg)
        {
            Log.Debug("ndOffice CourtFile call was made");

            if (!Delegates.ndOfficeAvailable())
            {
                // Convert.ToBoolean on a string gives false for null, parses "true"/"False", and
                // throws FormatException for other text.
                bool skipErrorMessage = Convert.ToBoolean((string)Request.Form.skipErrorMessage);
                Log.Error("Unable to open court filing dialog due to ndOffice not being available.");
                if (skipErrorMessage)
                {
                    // With skipErrorMessage set, the exception gets true instead of the result of
                    // showing the message dialog.
                    throw new NdOfficeNotinstalledException(true);
                }
                throw new NdOfficeNotinstalledException(Delegates.ShowCustomErrorMessage(NDOFFICE_MUST_BE_INSTALLED));
            }

            // Any exception other than InvalidNdOfficeUser from the header lookup or login check
            // is logged, shown to the user and turned into InvalidNdOfficeUser. The when filter
            // stops the deliberate throw below from being caught and handled a second time.
            try
            {
                var user = Request.Headers["User"].FirstOrDefault();
                if (Delegates.ndOfficeAvailable() && !Delegates.CheckLogin(user))
                {
                    Log.Error("CourtFile, User from web is not equals to ndOffice`s user.");
                    Delegates.ShowInvalidNdOfficeUserErrorMessage();
                    throw new InvalidNdOfficeUser("InvalidNdOfficeUser");
                }
            }
            catch (Exception e) when (!(e is InvalidNdOfficeUser))
            {
                Log.Error(e, "CourtFile, User from web is not equals to ndOffice`s user.");
                Delegates.ShowInvalidNdOfficeUserErrorMessage();
                throw new InvalidNdOfficeUser("InvalidNdOfficeUser");
            }

            try
            {
                // Delegates.CourtFile returns a file path; that path also names the attachment and
                // sets its MIME type.
                String tempPath = Delegates.CourtFile(BrowserAgent);
                FileStream file = new FileStream(tempPath, FileMode.Open);
                return new StreamResponse(() => file, Nancy.MimeTypes.GetMimeType(tempPath)).AsAttachment(tempPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Court filing failed with exception.");
                throw;
            }
        }

        private object CourtMultipleFiles(dynamic arg)
        {
            Log.Debug("ndOffice court multiple file call was made");

            if (!Delegates.ndOfficeAvailable())
            {
                bool skipErrorMessage = Convert.ToBoolean((string)Request.Form.skipErrorMessage);
                Log.Error("Unable to open court filing dialog due to ndOffice not being available.");
                if (skipErrorMessage)
                {
                    throw new NdOfficeNotinstalledException(true);
                }
                throw new NdOfficeNotinstalledException(Delegates.ShowCustomErrorMessage(NDOFFICE_MUST_BE_INSTALLED));
            }

            try
            {
                var user = Request.Headers["User"].FirstOrDefault();
                if (Delegates.ndOfficeAvailable() && !Delegates.CheckLogin(user))
                {
                    Log.Error("CourtMultipleFiles, User from web is not equals to ndOffice`s user.");
                    Delegates.ShowInvalidNdOfficeUserErrorMessage();
                    throw new InvalidNdOfficeUser("InvalidNdOfficeUser");
                }
            }
            catch (Exception e) when (!(e is InvalidNdOfficeUser))
            {
                Log.Error(e, "CourtMultipleFiles, User from web is not equals to ndOffice`s user.");
                Delegates.ShowInvalidNdOfficeUserErrorMessage();
                throw new InvalidNdOfficeUser("InvalidNdOfficeUser");
            }

		    try
		    {
		        // Parsed the same way as skipErrorMessage, so a missing field means false.
		        bool isAllowMultiFileSelection = Convert.ToBoolean((string)Request.Form.allowMultiSelection);
		        var tempPathArray = Delegates.CourtMultipleFiles(BrowserAgent, isAllowMultiFileSelection);
		        if (tempPathArray != null)
		        {
		            foreach (var tempPath in tempPathArray)
		            {
		                // Null or empty entries are skipped. GetFullPath normalizes each path so
		                // the lookup in RetrieveFileContent matches relative and absolute forms,
		                // and TryAdd ignores paths already recorded.
		                if (!string.IsNullOrEmpty(tempPath))
		                {
		                    CourtFilePaths.TryAdd(Path.GetFullPath(tempPath), 0);
		                }
		            }
		        }
                // Joins the paths as returned, not the normalized ones; ["a.pdf","b.pdf"] gives
                // "a.pdf|b.pdf", and a null array gives an empty string.
                return Response.AsText(string.Join("|", tempPathArray ?? Array.Empty<string>()));
            }
		    catch (Exception ex)
            {
                Log.Error(ex, "Court filing for multiple documents failed with exception.");
                throw;
            }
        }

        private object RetrieveFileContent(dynamic arg)
        {
            Log.Debug("Retrieve file content was called");
            try
            {
                string fileName = (string)Request.Form.fileName;

                // Only paths recorded by an earlier CourtMultipleFiles call pass. A malformed name
                // makes GetFullPath throw, which the catch below logs and rethrows like the
                // UnauthorizedAccessException.
                if (string.IsNullOrEmpty(fileName) || !CourtFilePaths.ContainsKey(Path.GetFullPath(fileName)))
                {
                    throw new UnauthorizedAccessException("The requested file was not provided by court filing.");
                }

                // Opens the name as sent, not its normalized full path.
                FileStream file = new FileStream(fileName, FileMode.Open);
                return new StreamResponse(() => file, Nancy.MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "File content retrieving failed with exception.");
                throw;
            }
        }

        private object GetApiVersion(dynamic arg)
        {
            Log.Debug("Retrieve Api version");
            
            try
            {
                // The version string is returned unchanged as plain text.
                var apiVersion = Delegates.Version();
                return Response.AsText(apiVersion);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Retrieve Api version with exception.");
                throw;
            }
        }
    }
}
