// Stand-in for Nancy written for this project: the request side (NancyContext, Request, RequestHeaders, Url).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Nancy.IO;

namespace Nancy
{
    /// <summary>
    /// Only Request, Response and Items exist here, whereas Nancy's NancyContext has more members,
    /// such as Parameters and CurrentUser.
    /// </summary>
    public class NancyContext
    {
        public Request Request { get; set; }

        public Response Response { get; set; }

        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Unlike Nancy's Request, this one has no public constructors and no Files, Cookies or Session
    /// properties; instances come only from FromOwinAsync.
    /// </summary>
    public class Request
    {
        public string Method { get; private set; }

        public Url Url { get; private set; }

        /// <summary>The request path (same as Url.Path, so it shows what a BeforeRequest hook set there).</summary>
        public string Path => Url.Path;

        public RequestHeaders Headers { get; private set; }

        /// <summary>The whole request body, buffered.</summary>
        public RequestStream Body { get; private set; }

        public dynamic Query { get; private set; }

        /// <summary>Fields of an urlencoded or multipart/form-data body.</summary>
        public dynamic Form { get; private set; }

        internal static async Task<Request> FromOwinAsync(IDictionary<string, object> env, CancellationToken cancel)
        {
            var headers = new RequestHeaders(Read<IDictionary<string, string[]>>(env, "owin.RequestHeaders"));

            var body = new RequestStream();
            Stream source = Read<Stream>(env, "owin.RequestBody");
            if (source != null)
                await source.CopyToAsync(body, cancel);
            body.Position = 0;

            var host = new HostString(headers["Host"].FirstOrDefault() ?? "");
            int? port = host.Port;
            if (port == null && int.TryParse(Read<string>(env, "server.LocalPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int localPort))
                port = localPort;
            string queryString = Read<string>(env, "owin.RequestQueryString") ?? "";

            var request = new Request
            {
                Method = Read<string>(env, "owin.RequestMethod") ?? "GET",
                Headers = headers,
                Body = body,
                Url = new Url
                {
                    Scheme = Read<string>(env, "owin.RequestScheme") ?? "http",
                    HostName = host.HasValue ? host.Host : "",
                    Port = port,
                    Path = Read<string>(env, "owin.RequestPath") ?? "/",
                },
            };

            var query = new DynamicDictionary();
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in QueryHelpers.ParseQuery(queryString))
                query[pair.Key] = pair.Value.ToString();
            request.Query = query;
            request.Form = await ReadFormAsync(headers["Content-Type"].FirstOrDefault(), body);
            return request;
        }

        private static async Task<DynamicDictionary> ReadFormAsync(string contentType, Stream body)
        {
            var form = new DynamicDictionary();
            if (!MediaTypeHeaderValue.TryParse(contentType, out MediaTypeHeaderValue mediaType))
                return form;

            if (mediaType.MediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in await new FormReader(body).ReadFormAsync())
                    form[pair.Key] = pair.Value.ToString();
            }
            else if (mediaType.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                string boundary = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value;
                if (!string.IsNullOrEmpty(boundary))
                {
                    var reader = new MultipartReader(boundary, body);
                    for (MultipartSection section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                    {
                        // Only plain fields; uploaded files (a filename in the disposition) are not part of Form.
                        if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out ContentDispositionHeaderValue disposition)
                            && disposition.IsFormDisposition())
                        {
                            using (var text = new StreamReader(section.Body))
                                form[HeaderUtilities.RemoveQuotes(disposition.Name).Value] = await text.ReadToEndAsync();
                        }
                    }
                }
            }
            body.Position = 0;
            return form;
        }

        private static T Read<T>(IDictionary<string, object> env, string key) where T : class
            => env.TryGetValue(key, out object value) ? value as T : null;
    }

    /// <summary>Request headers: names as the client sent them, case-insensitive lookup, empty sequence when absent.</summary>
    public class RequestHeaders
    {
        /// <summary>
        /// Nancy's RequestHeaders also has typed properties such as Accept, ContentType, Host and
        /// UserAgent; this stub offers only Keys and the indexer.
        /// </summary>
        private readonly Dictionary<string, string[]> headers;

        public RequestHeaders(IDictionary<string, string[]> headers)
        {
            this.headers = headers == null
                ? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string[]>(headers, StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<string> Keys => headers.Keys;

        public IEnumerable<string> this[string name]
            => headers.TryGetValue(name, out string[] values) ? values : Array.Empty<string>();
    }

    /// <summary>
    /// Nancy's Url also has BasePath, Query and Fragment; this one has none of them, so the
    /// Url(string) constructor drops any query string.
    /// </summary>
    public class Url
    {
        public Url()
        {
            Scheme = "http";
            HostName = "";
            Path = "/";
        }

        /// <summary>
        /// Parses an absolute url such as "https://api.example.com:8443/x". A value without "://" is taken as
        /// "https://" + value. HostName gets the host only; the port (explicit or the scheme's default) goes to Port.
        /// </summary>
        public Url(string url) : this()
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            string text = url.Trim();
            var uri = new Uri(text.Contains("://") ? text : "https://" + text, UriKind.Absolute);
            Scheme = uri.Scheme;
            HostName = uri.Host;
            Port = uri.Port;
            Path = uri.AbsolutePath;
        }

        public string Scheme { get; set; }

        public string HostName { get; set; }

        public int? Port { get; set; }

        public string Path { get; set; }

        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
    }
}
