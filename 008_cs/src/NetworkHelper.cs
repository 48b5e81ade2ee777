/*
 * HTTP layer for the API clients, built on HttpWebRequest. Get, Post, Put, GetFile and PutFile
 * each pass SendAsync two callbacks: one writes the request body and one reads the response.
 * SendAsync builds the final URI once and creates a fresh request for each attempt through
 * CreateRequest, which sets the token, user agent, cookies and timeouts. After at most one
 * token-refresh retry on 401, it turns HTTP failures into ContentServerRedirectException for 300
 * and ApiException for anything else. Successful bodies are parsed as JSON by ReadJsonAsync or
 * streamed to a file by GetFile.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VallaRel
{
    /// <summary>
    /// Thrown when the ZentaNor API answers with a non-success status (other than the
    /// 300 content-server redirect, which becomes a <see cref="ContentServerRedirectException"/>).
    /// <see cref="WebException.Response"/> is the <see cref="HttpWebResponse"/> of the failed call.
    /// </summary>
    public class ApiException : WebException
    {
        /// <summary>
        /// ProtocolError marks this as an HTTP-level failure. The response is kept so callers can
        /// read its status and headers; its body has already been read into the message.
        /// </summary>
        public ApiException(string message, Exception innerException, HttpWebResponse response)
            : base(message, innerException, WebExceptionStatus.ProtocolError, response)
        {
        }
    }

    /// <summary>
    /// HTTP plumbing for the ZentaNor API clients.
    /// HttpWebRequest (HttpClient-based in .NET) is used because ContentServerRedirectException and
    /// ContentServerHelper work on HttpWebResponse / WebException.
    /// </summary>
    internal static class NetworkHelper
    {
        internal enum ContentType
        {
            Json,
            FormUrlEncoded
        }

        private const string JsonMediaType = "application/json";
        /// <summary>
        /// 81920 bytes per read and write in the upload loop, the same as Stream.CopyTo's default
        /// buffer size.
        /// </summary>
        private const int CopyBufferSize = 81920;

        public static Task<T> Get<T>(string accessToken, string uri, string userAgent,
            NameValueCollection query = null, GetCookieContainer cookies = null)
        {
            // GET has no body writer, so null is passed and the response is deserialized into T.
            return SendAsync("GET", accessToken, uri, userAgent, query, cookies, null, null, ReadJsonAsync<T>);
        }

        public static Task<T> Post<T, TBody>(string accessToken, string uri, TBody body, string userAgent,
            NameValueCollection query = null, GetCookieContainer cookies = null, ContentType contentType = ContentType.Json)
        {
            return SendWithBody<T, TBody>("POST", accessToken, uri, body, userAgent, query, cookies, contentType);
        }

        public static Task<T> Put<T, TBody>(string accessToken, string uri, TBody body, string userAgent,
            NameValueCollection query = null, GetCookieContainer cookies = null, ContentType contentType = ContentType.Json)
        {
            return SendWithBody<T, TBody>("PUT", accessToken, uri, body, userAgent, query, cookies, contentType);
        }

        /// <summary>
        /// GETs the resource and writes the response body to <paramref name="fileName"/>.
        /// The file is only opened once a success response has arrived.
        /// </summary>
        public static Task GetFile(string accessToken, string uri, string fileName, string userAgent,
            NameValueCollection query = null, GetCookieContainer cookies = null)
        {
            // The callback returns true only to fit SendAsync's result type.
            return SendAsync<bool>("GET", accessToken, uri, userAgent, query, cookies, null, null, async response =>
            {
                // GetFullPath resolves a relative name against the current directory so that its
                // parent folder can be created. A root path gives a null directory and skips
                // creation.
                string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // FileMode.Create truncates an existing file, and FileShare.None locks it while
                // the copy runs.
                using (Stream source = response.GetResponseStream())
                using (FileStream target = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await source.CopyToAsync(target).ConfigureAwait(false);
                }
                return true;
            });
        }

        /// <summary>
        /// PUTs <paramref name="fileStream"/> as a multipart/form-data upload (one part named "file")
        /// and deserializes the JSON answer.
        /// </summary>
        public static Task<T> PutFile<T>(string accessToken, string uri, Stream fileStream, string userAgent,
            NameValueCollection query = null, GetCookieContainer cookies = null, bool chunkedTransfer = false,
            NameValueCollection headers = null, Action<long> sent = null)
        {
            // A null stream uploads an empty file part.
            fileStream = fileStream ?? Stream.Null;
            // The start position is recorded so a retry after 401 can rewind to it. Unseekable
            // streams record 0 and cannot be replayed.
            long start = fileStream.CanSeek ? fileStream.Position : 0;
            // The part's filename is the file's own name for a FileStream and "file" for any other
            // stream.
            string partFileName = fileStream is FileStream fs ? Path.GetFileName(fs.Name) : "file";
            // Captured by the body writer and shared across the attempts of SendAsync's retry
            // loop.
            bool bodyWritten = false;

            return SendAsync("PUT", accessToken, uri, userAgent, query, cookies, headers, async request =>
            {
                // On a retry a seekable stream is rewound, e.g. one that started at 100 and was
                // read to 500 goes back to 100. An unseekable stream that was already sent throws
                // instead of sending an empty body.
                if (fileStream.CanSeek && fileStream.Position != start)
                {
                    fileStream.Position = start;
                }
                else if (!fileStream.CanSeek && bodyWritten)
                {
                    throw new InvalidOperationException("The upload stream was already read and cannot be sent again.");
                }
                bodyWritten = true;

                // A new GUID on each attempt makes it unlikely that the boundary appears inside
                // the file bytes.
                string boundary = "----VallaRel" + Guid.NewGuid().ToString("N");
                // Quotes in the file name are backslash-escaped so the filename parameter stays
                // intact.
                byte[] head = Encoding.UTF8.GetBytes(
                    $"--{boundary}\r\n" +
                    $"Content-Disposition: form-data; name=\"file\"; filename=\"{partFileName.Replace("\"", "\\\"")}\"\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n");
                byte[] tail = Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");

                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // Chunked mode sends no length up front. Buffering is turned off so the file
                // streams out instead of being held in memory.
                if (chunkedTransfer)
                {
                    request.SendChunked = true;
                    request.AllowWriteStreamBuffering = false;
                }
                else if (fileStream.CanSeek)
                {
                    // The exact length is head plus the bytes left after start plus tail, e.g. 150
                    // + 1000 + 50 = 1200. Only a known length allows buffering to be off here;
                    // unseekable streams without chunking keep the default buffering.
                    request.ContentLength = head.Length + (fileStream.Length - start) + tail.Length;
                    request.AllowWriteStreamBuffering = false;
                }

                using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await requestStream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
                    byte[] buffer = new byte[CopyBufferSize];
                    long total = 0;
                    int read;
                    // Reads from the current position, which equals start after the rewind above.
                    while ((read = await fileStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await requestStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        total += read;
                        // sent receives the running count of file bytes only, without the
                        // multipart head and tail.
                        sent?.Invoke(total);
                    }
                    // The closing boundary, ending in '--', finishes the multipart body. Disposing
                    // the request stream completes the upload.
                    await requestStream.WriteAsync(tail, 0, tail.Length).ConfigureAwait(false);
                }
            }, ReadJsonAsync<T>);
        }

        private static Task<T> SendWithBody<T, TBody>(string method, string accessToken, string uri, TBody body,
            string userAgent, NameValueCollection query, GetCookieContainer cookies, ContentType contentType)
        {
            string payload;
            string mediaType;
            if (contentType == ContentType.FormUrlEncoded)
            {
                payload = FormEncode(body);
                mediaType = "application/x-www-form-urlencoded";
            }
            else
            {
                // A string body is taken as already serialized JSON.
                payload = body as string ?? JsonConvert.SerializeObject(body);
                mediaType = JsonMediaType + "; charset=utf-8";
            }
            // The body is encoded once, outside the writer, so a retry after 401 resends the same
            // bytes. A null JSON body serializes as the text null.
            byte[] bytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);

            return SendAsync(method, accessToken, uri, userAgent, query, cookies, null, async request =>
            {
                request.ContentType = mediaType;
                // Setting the length up front lets the body go out in one piece rather than
                // chunked.
                request.ContentLength = bytes.Length;
                using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await requestStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
            }, ReadJsonAsync<T>);
        }

        /// <summary>
        /// Sends one request; on 401 asks API.ShowLoginForm(true) once for a new token and retries once.
        /// 300 (Multiple Choices) becomes ContentServerRedirectException; other failures become ApiException.
        /// </summary>
        private static async Task<TResult> SendAsync<TResult>(string method, string accessToken, string uri,
            string userAgent, NameValueCollection query, GetCookieContainer cookies, NameValueCollection headers,
            Func<HttpWebRequest, Task> writeBody, Func<HttpWebResponse, Task<TResult>> readResponse)
        {
            // The URI and query are combined once; only the token changes between attempts.
            Uri target = BuildUri(uri, query);
            string token = accessToken;
            bool retried = false;

            // Runs at most twice: the first attempt and one retry after a successful re-login.
            while (true)
            {
                // An HttpWebRequest cannot be sent twice, so each attempt creates a new one that
                // carries the current token.
                HttpWebRequest request = CreateRequest(method, target, token, userAgent, cookies, headers);
                try
                {
                    if (writeBody != null)
                    {
                        // Body writing sits inside the try, so a WebException carrying an HTTP
                        // response is handled here whether it came from writing or from
                        // GetResponseAsync.
                        await writeBody(request).ConfigureAwait(false);
                    }

                    // The response is disposed after readResponse, so the callback must finish
                    // reading it inside this scope.
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        return await readResponse(response).ConfigureAwait(false);
                    }
                }
                catch (WebException webException) when (webException.Response is HttpWebResponse errorResponse
                                                        && !(webException is ContentServerRedirectException)
                                                        && !(webException is ApiException))
                {
                    // 300 is turned into the content-server redirect before any retry logic runs.
                    if (errorResponse.StatusCode == HttpStatusCode.Ambiguous)
                    {
                        throw new ContentServerRedirectException(errorResponse);
                    }

                    // Re-login is attempted at most once per call, and only when a login callback
                    // is set. A second 401, or an empty token, falls through to ApiException.
                    if (errorResponse.StatusCode == HttpStatusCode.Unauthorized && !retried && API.ShowLoginForm != null)
                    {
                        retried = true;
                        // Called synchronously, so the awaiting flow waits here until a token or
                        // an empty result comes back.
                        string newToken = API.ShowLoginForm(true);
                        if (!string.IsNullOrEmpty(newToken))
                        {
                            token = newToken;
                            // The failed response is disposed here because it is dropped, not
                            // thrown.
                            errorResponse.Dispose();
                            continue;
                        }
                    }

                    // The error body is read into the message; the exception then holds a response
                    // whose stream is already used up.
                    string body = await ReadBodyAsync(errorResponse).ConfigureAwait(false);
                    throw new ApiException(
                        $"{method} {target} failed with {(int)errorResponse.StatusCode} {errorResponse.StatusDescription}: {body}",
                        webException, errorResponse);
                }
            }
        }

        private static HttpWebRequest CreateRequest(string method, Uri target, string accessToken, string userAgent,
            GetCookieContainer cookies, NameValueCollection headers)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = method;
            request.Accept = JsonMediaType;
            // API.Timeout is in seconds: 30 gives 30000 ms both for the whole request and for each
            // stream read or write. A value of 0 or less keeps HttpWebRequest's defaults.
            if (API.Timeout > 0)
            {
                request.Timeout = API.Timeout * 1000;
                request.ReadWriteTimeout = API.Timeout * 1000;
            }
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            }
            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            // The supplier is called on every request; a null supplier or a null container sends
            // no cookie container.
            CookieContainer container = cookies?.Invoke();
            if (container != null)
            {
                request.CookieContainer = container;
            }
            if (headers != null)
            {
                // Extra headers overwrite same-named ones set above, Authorization included. Null
                // or empty keys are skipped, and a key with several values is sent comma-joined.
                foreach (string key in headers.AllKeys.Where(k => !string.IsNullOrEmpty(k)))
                {
                    request.Headers[key] = headers[key];
                }
            }
            return request;
        }

        private static Uri BuildUri(string uri, NameValueCollection query)
        {
            UriBuilder builder = new UriBuilder(uri);
            if (query != null && query.Count > 0)
            {
                // Each value of a key becomes its own escaped pair, e.g. select with values a and
                // b gives select=a&select=b. A key whose values are null yields "key=".
                IEnumerable<string> pairs =
                    from key in query.AllKeys
                    where !string.IsNullOrEmpty(key)
                    from value in query.GetValues(key) ?? new[] { string.Empty }
                    select Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty);
                string extra = string.Join("&", pairs);
                // The Query getter includes the leading '?'. It is trimmed so that joining with an
                // existing query does not produce '??'.
                string existing = builder.Query.TrimStart('?');
                if (extra.Length > 0)
                {
                    builder.Query = existing.Length == 0 ? extra : existing + "&" + extra;
                }
            }
            return builder.Uri;
        }

        private static string FormEncode(object body)
        {
            IEnumerable<KeyValuePair<string, string>> pairs;
            if (body == null)
            {
                return string.Empty;
            }
            if (body is NameValueCollection collection)
            {
                // Null keys are dropped. Each value becomes a pair, and a key with null values
                // adds nothing, unlike BuildUri, which would send "key=".
                pairs = collection.AllKeys.Where(k => k != null)
                    .SelectMany(k => (collection.GetValues(k) ?? new string[0]).Select(v => new KeyValuePair<string, string>(k, v)));
            }
            else if (body is IEnumerable<KeyValuePair<string, string>> keyValues)
            {
                // Dictionary<string, string> bodies, such as CheckInDocument's form, match here.
                pairs = keyValues;
            }
            else
            {
                // Any other body type fails before a request is created.
                throw new ArgumentException("A form-urlencoded body must be a NameValueCollection or key/value pairs.", nameof(body));
            }
            // Uri.EscapeDataString writes a space as %20 rather than '+', e.g. "a b" becomes
            // a%20b.
            return string.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        private static async Task<T> ReadJsonAsync<T>(HttpWebResponse response)
        {
            string text = await ReadBodyAsync(response).ConfigureAwait(false);
            // An empty or whitespace body gives default(T): null for reference types, zero or
            // false for value types.
            if (string.IsNullOrWhiteSpace(text))
            {
                return default(T);
            }
            // For T other than object or string, invalid JSON throws JsonException to the caller.
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException) when (typeof(T) == typeof(object) || typeof(T) == typeof(string))
            {
                // Non-JSON answer where the caller does not need a model.
                return (T)(object)text;
            }
        }

        private static async Task<string> ReadBodyAsync(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                // A missing stream gives an empty string instead of an exception.
                if (stream == null)
                {
                    return string.Empty;
                }
                // StreamReader decodes as UTF-8 unless it detects a byte order mark; the
                // response's declared charset is not used.
                using (StreamReader reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
