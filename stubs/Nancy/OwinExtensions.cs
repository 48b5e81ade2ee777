// Stand-in for Microsoft.AspNetCore.Owin's UseOwin (the 2.2.0 package fails on net10), written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Microsoft.AspNetCore.Builder
{
    public static class OwinExtensions
    {
        private const string HttpContextKey = "Microsoft.AspNetCore.Http.HttpContext";
        private const string FellThroughKey = "stub.FellThroughToAspNetCore";

        /// <summary>
        /// Runs the OWIN middleware that <paramref name="pipeline"/> adds, in order, over an OWIN environment built
        /// from the HttpContext. The response body is buffered: status, reason phrase and headers set in the
        /// environment are applied once the OWIN pipeline has finished, then the body is copied out.
        /// </summary>
        public static IApplicationBuilder UseOwin(this IApplicationBuilder app,
            Action<Action<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>>> pipeline)
        {
            var middleware = new List<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>>();
            pipeline(middleware.Add);

            return app.Use(next =>
            {
                Func<IDictionary<string, object>, Task> owinApp = env =>
                {
                    // When the OWIN pipeline hands on to ASP.NET Core, whatever was written to the
                    // buffer or to the environment's response keys is dropped, whereas
                    // Microsoft.AspNetCore.Owin writes straight to the live response.
                    env[FellThroughKey] = true;
                    return next((HttpContext)env[HttpContextKey]);
                };
                for (int i = middleware.Count - 1; i >= 0; i--)
                    owinApp = middleware[i](owinApp);

                return async http =>
                {
                    var buffer = new MemoryStream();
                    IDictionary<string, object> env = CreateEnvironment(http, buffer);
                    await owinApp(env);
                    if (!env.ContainsKey(FellThroughKey))
                        await WriteResponseAsync(http, env, buffer);
                };
            });
        }

        private static IDictionary<string, object> CreateEnvironment(HttpContext http, Stream responseBuffer)
        {
            HttpRequest request = http.Request;
            // Request headers are copied, so OWIN changes to them never reach HttpContext, unlike
            // Microsoft.AspNetCore.Owin, whose environment wraps the live headers.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.Version"] = "1.0",
                ["owin.CallCancelled"] = http.RequestAborted,
                ["owin.RequestMethod"] = request.Method,
                ["owin.RequestScheme"] = request.Scheme,
                ["owin.RequestProtocol"] = request.Protocol,
                ["owin.RequestPathBase"] = request.PathBase.Value ?? "",
                ["owin.RequestPath"] = request.Path.Value ?? "/",
                ["owin.RequestQueryString"] = request.QueryString.HasValue ? request.QueryString.Value.Substring(1) : "",
                ["owin.RequestHeaders"] = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToArray(), StringComparer.OrdinalIgnoreCase),
                ["owin.RequestBody"] = request.Body,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["owin.ResponseBody"] = responseBuffer,
                ["server.LocalIpAddress"] = http.Connection.LocalIpAddress?.ToString(),
                ["server.LocalPort"] = http.Connection.LocalPort.ToString(CultureInfo.InvariantCulture),
                ["server.RemoteIpAddress"] = http.Connection.RemoteIpAddress?.ToString(),
                ["server.RemotePort"] = http.Connection.RemotePort.ToString(CultureInfo.InvariantCulture),
                [HttpContextKey] = http,
            };
        }

        private static async Task WriteResponseAsync(HttpContext http, IDictionary<string, object> env, MemoryStream buffer)
        {
            HttpResponse response = http.Response;
            response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out object code) && code != null
                ? Convert.ToInt32(code, CultureInfo.InvariantCulture)
                : StatusCodes.Status200OK;
            if (env.TryGetValue("owin.ResponseReasonPhrase", out object reason) && reason is string phrase && phrase.Length > 0)
                http.Features.Get<IHttpResponseFeature>().ReasonPhrase = phrase; // sent by Kestrel on HTTP/1.x only

            if (env.TryGetValue("owin.ResponseHeaders", out object headers) && headers is IDictionary<string, string[]> responseHeaders)
            {
                foreach (KeyValuePair<string, string[]> header in responseHeaders)
                    response.Headers[header.Key] = header.Value;
            }

            if (buffer.Length > 0)
            {
                // Content-Length comes from the buffered body, which Microsoft.AspNetCore.Owin
                // does not set.
                response.ContentLength = buffer.Length;
                buffer.Position = 0;
                await buffer.CopyToAsync(response.Body, http.RequestAborted);
            }
        }
    }
}
