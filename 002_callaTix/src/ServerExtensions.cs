using System;
using System.Linq;
using System.Web;
using Nancy;
using Nancy.Bootstrapper;
using VallaRel;
using callaTix.Exceptions;
using callaTix.Infrastructure;
using callaTix.Models;
using Serilog;

namespace callaTix
{
    public static class ServerExtensions
    {
        public static void EnableCORS(this IPipelines pipelines)
        {
            // Added at the start of BeforeRequest so these checks run ahead of the hooks already
            // in the pipeline.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                var requestHeadersKeys = ctx.Request.Headers.Keys;
                string userName = ctx.Request.Headers["User"].FirstOrDefault();
                string eId = ctx.Request.Headers["eId"].FirstOrDefault();
                // Copied into ctx.Items so later handlers can read these values without parsing
                // headers again.
                ctx.Items["eId"] = eId;
                string BrowserName = ctx.Request.Headers["browser-Agent"].FirstOrDefault();
                ctx.Items["browser-Agent"] = BrowserName;

                // Encoding Path to avoid Nancy`s decoding it in way, that can conflict with our file names.
                ctx.Request.Url.Path = HttpUtility.UrlEncode(ctx.Request.Url.Path);

                // Preflights return here, before any eId, user or lock check, so they need none of
                // the custom headers.
                if (ctx.Request.Method.Equals("OPTIONS"))
                {
                    return null;
                }               
                // Paths containing "running" skip the eId check; this is a substring match on the
                // already encoded path.
                if (!ctx.Request.Path.Contains("running")) 
                {
                    if (!EnhancedSecurityHelper.IsValidEIdByUserName(userName, eId))
                        throw new AccessViolationException("eId from web is not equal eId from ndOffice");
                }

                // Extracting couple of common lines for each ifs below
                string Requestuser =
                    (ctx.Request.Headers.Keys.Contains("User", StringComparer.Ordinal) && !String.IsNullOrEmpty(ctx.Request.Headers["User"].FirstOrDefault())) ?
                    ctx.Request.Headers["User"].FirstOrDefault() : null;
                
                // Kind of synchronization mechanism. We do nothing with just requested data if user`s windows session is locked. We just inform requester.
                if (Delegates.IsSessionLocked() && ctx.Request.Method != "OPTIONS")
                {
                    // While the session is locked, a "running" request gets
                    // UnauthorizedAccessException. Any other request gets SessionLockedByLocalUser
                    // when the User header matches the local user, or when
                    // Delegates.ndOfficeAvailable() is false. In every remaining case, such as an
                    // empty User header, it gets AccessViolationException.
                    if (!ctx.Request.Path.Contains("running"))
                    {
                        if (Delegates.ndOfficeAvailable() && !string.IsNullOrEmpty(Requestuser))
                        {
                            if (HelperFunctions.GetUserName() == Requestuser) 
                                throw new SessionLockedByLocalUser("Server request failed. Local user`s windows session is locked.");
                        }
                        else if (!Delegates.ndOfficeAvailable())
                            throw new SessionLockedByLocalUser("Server request failed. Local user`s windows session is locked.");
                        
                        throw new AccessViolationException("Server request failed. User`s windows session is locked.");
                    }
                    throw new UnauthorizedAccessException("Server request failed with UnauthorizedAccessException. User`s windows session is locked");
                }
                // Server client user verifying
                if (!ctx.Request.Path.Contains("running") && !String.IsNullOrEmpty(Requestuser) && ctx.Request.Method != "OPTIONS" && HelperFunctions.GetUserName() != Requestuser)
                    throw new AccessViolationException("Server request failed. The name of the local user and the user from the server do not match or cannot be retrieved.");
                
                // if the request have path from ndOffice, the may do not have headers, that cannot be get into NetDocumentAPI client
                if (ctx.Request.Path.Contains("ndofficeext"))
                {
                    // Was needed to avoid invalid exception inside the VallaRel
                    ctx.Items["Access-Token"] = "Fake_Access_Token";
                    // For these paths Api-Host is optional; without it no Api-Host items are set,
                    // and the hook returns without requiring User or Access-Token.
                    var hostHeaderValue = ctx.Request.Headers["Api-Host"].FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(hostHeaderValue))
                    {
                        var apihost = new Url(hostHeaderValue);
                        ctx.Items["Api-Host"] = apihost.HostName;
                        ctx.Items["Api-Host-Schema"] = apihost.IsSecure ? VallaRel.Schema.HTTPS : VallaRel.Schema.HTTP;
                    }
                    return null;
                }

                // All three header names must be present as keys, compared ordinally. If any is
                // missing the result is 400 "Missing required headers"; if one is present but
                // blank, the 400 names that header.
                if (
                    requestHeadersKeys.Contains("User", StringComparer.Ordinal) &&
                    requestHeadersKeys.Contains("Api-Host", StringComparer.Ordinal) &&
                    requestHeadersKeys.Contains("Access-Token", StringComparer.Ordinal)
                    )
                {
                    // userName holds the first User header value, read at the top of the hook.
                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        return new Response
                        {
                            StatusCode = HttpStatusCode.BadRequest,
                            ReasonPhrase = "Invalid User header"
                        };
                    }

                    var hostHeaderValue = ctx.Request.Headers["Api-Host"].FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(hostHeaderValue))
                    {
                        return new Response
                        {
                            StatusCode = HttpStatusCode.BadRequest,
                            ReasonPhrase = "Invalid Api-Host header"
                        };
                    }

                    var accessTokenHeaderValue = ctx.Request.Headers["Access-Token"].FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(accessTokenHeaderValue))
                    {
                        return new Response
                        {
                            StatusCode = HttpStatusCode.BadRequest,
                            ReasonPhrase = "Invalid Access-Token header"
                        };
                    }

                    var apiHost = new Url(hostHeaderValue);
                    ctx.Items["Api-Host"] = apiHost.HostName;
                    ctx.Items["Api-Host-Schema"] = apiHost.IsSecure ? VallaRel.Schema.HTTPS : VallaRel.Schema.HTTP;
                    ctx.Items["Access-Token"] = accessTokenHeaderValue;

                    // Builds the local document list for this API host and user and stores it for
                    // route handlers.
                    ctx.Items["LocalDocumentList"] = LocalDocumentList.GetLocalDocumentList(apiHost.HostName, userName);
                }
                else
                {
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "Missing required headers"
                    };
                }
                // Null lets Nancy go on to the matched route.
                return null;
            });

            // Added at the end of AfterRequest so it runs after the after-request hooks already
            // registered.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                // Providing the client with Agent info
                string agentVersion = Delegates.MileVioVersionInfo();
                // A null version becomes an empty header value.
                ctx.Response.Headers["User-Agent"] = agentVersion ?? "";
                // CORS support
                if (ctx.Request.Headers.Keys.Contains("Origin"))
                {
                    var origin = ctx.Request.Headers["Origin"].FirstOrDefault();
                    // Origins are accepted by domain suffix only, and an accepted origin is echoed
                    // back rather than answered with a wildcard.
                    if (origin.EndsWith(".zentanor.com") || origin.EndsWith(".netvoyage.com") ||  origin.EndsWith(".zentanor.us"))
                    {
                        // If User-Agent is not from supported domain list then browser must block this request
                        ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;

                        // Preflight responses also get the allowed methods, the requested headers
                        // echoed back, and the private-network permission.
                        if (ctx.Request.Method == "OPTIONS")
                        {

                            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                            if (ctx.Request.Headers.Keys.Contains("Access-Control-Request-Headers"))
                            {
                                // Several header values are joined into one comma-separated list.
                                var headers = string.Join(", ", ctx.Request.Headers["Access-Control-Request-Headers"]) ?? "";
                                ctx.Response.Headers["Access-Control-Allow-Headers"] = headers;
                                
                            }
                            AddPrivateNetworkHeader(ctx);
                        }
                    }
                    else if ((ctx.Request.Path.EndsWith("ndofficeext") || ctx.Request.Path.EndsWith("ndofficeext%2f")) && origin.StartsWith("chrome-extension://"))
                    {
                        ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;

                        if (ctx.Request.Method == "OPTIONS")
                        {
                            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                            if (ctx.Request.Headers.Keys.Contains("Access-Control-Request-Headers"))
                            {
                                var headers = string.Join(", ", ctx.Request.Headers["Access-Control-Request-Headers"]) ?? "";
                                ctx.Response.Headers["Access-Control-Allow-Headers"] = headers;
                            }
                            AddPrivateNetworkHeader(ctx);
                        }
                    }
                }

                // When eId and Api-Host are both present, an API client is built from the stored
                // access token and the host's name and scheme, and the session value found for eId
                // is returned in mileVioSession, or an empty value when none is found.
                string eId = ctx.Request.Headers["eId"].FirstOrDefault();
                if (!String.IsNullOrEmpty(eId) && !String.IsNullOrEmpty(ctx.Request.Headers["Api-Host"].FirstOrDefault()))
                {
                    Url apihost = new Url(ctx.Request.Headers["Api-Host"].FirstOrDefault());
                    API api = new API(Delegates.GetStoredAccessToken(), apihost.HostName, Delegates.MileVioVersionInfo(), apihost.IsSecure ? Schema.HTTPS : Schema.HTTP);
                    // This sets a static callback on API, so it applies to every API instance, and
                    // it is set again on each such request.
                    API.ShowLoginForm = (tryObtainToken => Delegates.ShowLoginForm(tryObtainToken));

                    var SessionValueInfo = EnhancedSecurityHelper.GetSessionValueByEid(api, eId);

                    // Cross-origin scripts can read only the response headers listed here beyond
                    // the safelisted ones.
                    ctx.Response.Headers["Access-Control-Expose-Headers"]= "mileVioSession, User-Agent";
                    ctx.Response.Headers["mileVioSession"] = SessionValueInfo?.sessionValue ?? "";
                }
            });
        }

        private static void AddPrivateNetworkHeader(NancyContext ctx)
        {
            // Set only when the preflight asks with the value "true", in any letter case; a
            // missing header gives null and adds nothing.
            if (ctx.Request.Headers["Access-Control-Request-Private-Network"].FirstOrDefault()?.ToLower() == "true")
            {
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
        }
    }
}
