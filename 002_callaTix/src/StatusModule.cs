/*
 * Exposes local HTTP endpoints through Nancy that report integration status and version, change
 * the echo and MAPI settings, and check which user is logged in. Reads and writes go through
 * static Delegates calls. The multi-user check also reads the access token, eId and API host
 * details from the request context items, and lazily builds an API client from them. Several POST
 * routes share one path, and the form field action decides which handler runs.
 */
using Nancy;
using Nancy.Responses;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using VallaRel;
using VallaRel.Models;

namespace callaTix
{
    public sealed class StatusModule : NancyModule
    {
        /// <summary>
        /// Read from the request context items; null when the entry is missing or is not a string.
        /// </summary>
        public string ApiHost
        {
            get
            {
                return Context.Items["Api-Host"] as string;
            }
        }

        public Schema ApiHostSchema
        {
            get
            {
                return (Schema)Context.Items["Api-Host-Schema"];
            }
        }

        /// <summary>
        /// Created on first access through Api and reused for the rest of this module instance.
        /// </summary>
        VallaRel.API mApi;

        /// <summary>
        /// Builds the client lazily from the stored access token, the request's host and schema,
        /// and the version info. It also assigns the static ShowLoginForm callback, which is shared
        /// by every API instance, not only this one.
        /// </summary>
        internal API Api
        {
            get
            {
                if (mApi == null)
                {
                    mApi = new API(Delegates.GetStoredAccessToken(), ApiHost, Delegates.MileVioVersionInfo(), ApiHostSchema);
                    API.ShowLoginForm = (tryObtainToken) => Delegates.ShowLoginForm(tryObtainToken);
                }
                return mApi;
            }
        }

        public StatusModule()
            : base()
        {
            Get("/", _ =>

                new Models.Status()
                {
                    ndOffice = Delegates.ndOfficeAvailable(),
                    ndOfficeExtensions = Delegates.ndOfficeExtensionList(),
                    echo = Delegates.Echoing(),
                    echoRetention = Delegates.EchoRetention(),
                    echoLocation = Delegates.GetFileStorageLocation(),
                    useMapi = Delegates.GetUseMapi(),
                }
            );

            Get("/mileVioInfo", _ =>

                new Models.MileVioInfo()
                {
                    mileVioVersion = Delegates.Version(),
                }
            );

            // Three POST routes share /setValue; a case-insensitive match on the form field action
            // picks the handler, so action=useMapi goes to UseMapi.
            Post("/setValue", (args) => EchoRetention(args),
                context => ((string)context.Request.Form.action).Equals("echoRetention", System.StringComparison.InvariantCultureIgnoreCase),
                "Set Echo Retention Days");

            Post("/setValue", (args) => EchoLocation(args),
                context => ((string)context.Request.Form.action).Equals("echoLocation", System.StringComparison.InvariantCultureIgnoreCase),
                "Set Echo Location");

            // Both /running and /running/ndofficeext accept every request and run the same check.
            Get("/running", (args) => MultiUserCheck(args),
                ctx => true,
                "Check logged in ndOffice user"
                );

            Post("/setValue", (args) => UseMapi(args),
                context => ((string)context.Request.Form.action).Equals("useMapi", System.StringComparison.InvariantCultureIgnoreCase),
                "Set useMapi for Desktop Email Integration");

            Get("/running/ndofficeext", (args) => MultiUserCheck(args),
                ctx => true,
                "Check logged in ndOffice user"
                );

        }

        object EchoRetention(dynamic args)
        {
            // With days=30, the value 30 is passed to SetEchoRetention; a missing or non-numeric
            // value throws instead of returning a response.
            int days = 0;
            if (int.TryParse(Request.Form.days, out days))
            {

                return new DefaultJsonResponse<bool>
                    (Delegates.SetEchoRetention(days));
            }
            else
            {
                throw new ArgumentException("The number of days must be included");
            }
        }

        object EchoLocation(dynamic args)
        {
            string path = Request.Form.path;

            return new DefaultJsonResponse<bool>(Delegates.SetEchoLocation(path));
        }

        object UseMapi(dynamic args)
        {
            bool useMapi = false;
            // bool.TryParse accepts true or false in any letter case; values such as 1 or yes are
            // rejected with ArgumentException.
            if (bool.TryParse(Request.Form.useMapi, out useMapi))
            {

                return new DefaultJsonResponse<bool>
                    (Delegates.SetUseMapi(useMapi));
            }
            else
            {
                throw new ArgumentException("useMapi must be a boolean");
            }
        }

        /// <summary>
        /// Returns true once the caller passes the token, enhanced-security and session checks;
        /// each failed check throws UnauthorizedAccessException.
        /// </summary>
        object MultiUserCheck(dynamic args)
        {
            var accToken = Context.Items["Access-Token"] as string;
            var eId = Context.Items["eId"] as string;

            Log.Debug("Checking Multi user. on port: " + Request.Url.Port);

            Log.Debug("Checking Multi user bool: allways true");

            //Get user name directly from the header insteead of the Access Token
            string userName = Request.Headers["User"].FirstOrDefault();

            Log.Debug("Checking Multi user name: " + userName);

            // This result is used only at the end, to decide whether the user name is stored or
            // replaced with an empty string.
            var fromServerCheckMileVioLogin = Delegates.CheckMileVioLogin(userName);

            Log.Debug("Checking Multi user is valid: " + fromServerCheckMileVioLogin);

            // At least one of the two context values is required; if both are empty, the request
            // is rejected before any server call.
            if (string.IsNullOrEmpty(accToken) && string.IsNullOrEmpty(eId))
            {
                Log.Debug("AccessToken or eId must be provided ");

                throw new UnauthorizedAccessException("AccessToken or eId must be provided");
            }

            bool? advAuthIsEnabled = null;

            // A failure here is logged and leaves the flag null, which counts as not enabled, so
            // the check continues.
            try
            {
                advAuthIsEnabled = Api.cabinet.GetAdvancedAuthenticationEnabled().Result;
            }
            catch (Exception ex)
            {
                Log.Debug("GetAdvancedAuthenticationEnabled + " + ex.Message);
            }

            // When the server enforces advanced authentication, an access token alone is not
            // enough.
            if (advAuthIsEnabled == true && string.IsNullOrEmpty(eId))
            {
                Log.Debug("eId if empty but server says that eId should be");

                throw new UnauthorizedAccessException("eId must be provided");
            }
            if (!string.IsNullOrEmpty(eId))
            {
                try
                {
                    // Only success matters here; the returned value is discarded, and any
                    // exception is turned into an authorization failure.
                    callaTix.Infrastructure.EnhancedSecurityHelper.GetSessionValueByEid(Api, eId);
                }
                catch (Exception ex)
                {
                    Log.Error((ex.InnerException ?? ex).Message);
                    throw new UnauthorizedAccessException("Can not get MileVioSession value");
                }
            }

            callaTix.Infrastructure.EnhancedSecurityHelper.SetOrUpdateUserNameEIdDictionary
                            (userName, eId);
            // Because the comparison is with true, a false or null result stores an empty user
            // name.
            HelperFunctions.StoreUserName(fromServerCheckMileVioLogin == true ? userName :
                String.Empty);
            return new JsonNetResponse<bool>(true);
        }
    }
}
