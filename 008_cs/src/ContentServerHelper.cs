/*
 * Routes file downloads and uploads through an optional content server. Each public method first
 * calls the API with a contentServerSupported=y query flag. When that call raises
 * ContentServerRedirectException, the private methods repost its body and ND- headers to the
 * server named in the NDContentServerLocation header, and GetContentServerRequest builds that
 * request. If the content-server step fails for any reason, the flag is removed and the plain
 * NetworkHelper transfer runs again.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;   
using System.Linq;

namespace VallaRel
{
    internal static class ContentServerHelper
    {
        private const string ContentServerSupportedQuery = "contentServerSupported";
        private const string ContentServerApiDownloadEndpoint = "/api/v1/content/get";
        private const string ContentServerApiUploadEndpoint = "/api/v1/content/set";
        private const string ContentServerLocationHeaderKey = "NDContentServerLocation";
        private const string NdApiHost = "NDApiHost";

        /// <summary>
        /// Performs GET on ZentaNor resource and saves the content to a file.
        /// If content server exception is thrown then attempts to process it using ContentServer content server,
        /// if exception is occured, performs GET once again and saves the content to the file.
        /// </summary>
        /// <param name="accessToken">ZentaNor user OAuth accessToken</param>
        public static async Task GetFileWithContentServerAsync(string accessToken, string uri, string fileName,
            string userAgent, NameValueCollection query = null, GetCookieContainer cookies = null)
        {
            // A supplied collection is changed in place: the flag is added to it and, on the
            // fallback, removed again.
            if (query == null)
            {
                query = new NameValueCollection();
            }

            query.Add(ContentServerSupportedQuery, "y");

            try
            {
                await NetworkHelper.GetFile(accessToken, uri, fileName, userAgent, query, cookies)
                    .ConfigureAwait(false);
            }
            catch (ContentServerRedirectException contentServerRedirectException)
            {
                try
                {
                    // The bare catch below takes any exception, including the ArgumentException
                    // raised when the redirect lacks the NDContentServerLocation header.
                    await DownloadContentAsync(contentServerRedirectException, userAgent, fileName)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Without the flag, the retry asks the API for the file directly.
                    query.Remove(ContentServerSupportedQuery);
                    await NetworkHelper.GetFile(accessToken, uri, fileName, userAgent, query, cookies)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Performs Multi-part Form Upload to ZentaNor resource.
        /// If content server exception is thrown then uploads the file to the content server,
        /// if exception is occured, uploads the file directly to the ZentaNor resource.
        /// </summary>
        /// <typeparam name="T">Generic type that encapsulates content deserialized from an incoming JSON stream.</typeparam>
        /// <param name="accessToken">ZentaNor user OAuth accessToken</param>
        /// <param name="fileStream">A Stream object that will be used to create MultipartContent for HttpClient</param>
        public static async Task<T> PutFileWithContentServerAsync<T>(string accessToken, string uri, Stream fileStream, string userAgent, NameValueCollection query = null, GetCookieContainer cookies = null, bool chunkedTransfer = false, NameValueCollection headers = null, Action<long> sent = null)
        {
            // An empty stream skips the content-server round trip and goes straight to a direct
            // upload without the flag. A caller's query may still hold the flag, so it is removed
            // in a null-safe way.
            if (fileStream.Length == 0)
            {
                if (fileStream.Position != 0)
                {
                    fileStream.Position = 0;
                }
                query?.Remove(ContentServerSupportedQuery);
                return await NetworkHelper.PutFile<T>(accessToken, uri, fileStream, userAgent, query, cookies, chunkedTransfer, headers, sent).ConfigureAwait(false);
            }
            try
            {
                if (query == null)
                {
                    query = new NameValueCollection();
                }

                query.Add(ContentServerSupportedQuery, "y");

                // The probe sends Stream.Null, not the file: if the API answers normally, its
                // result is returned and the file content is never read.
                return
                    await
                        NetworkHelper.PutFile<T>(accessToken, uri, Stream.Null, userAgent, query, cookies, chunkedTransfer, headers, sent).ConfigureAwait(false);
            }
            catch (ContentServerRedirectException contentServerRedirectException)
            {
                try
                {
                    // Any failure here, such as a missing location header or a failed request,
                    // falls through to the direct upload below.
                    return await UploadContentAsync<T>(contentServerRedirectException, userAgent, fileStream).ConfigureAwait(false);
                }
                catch
                {
                    // The wrapper leaves fileStream open, so it can be rewound and sent again
                    // after a partial content-server upload.
                    if (fileStream.Position != 0)
                    {
                        fileStream.Position = 0;
                    }
                    query.Remove(ContentServerSupportedQuery);
                    return
                        await
                            NetworkHelper.PutFile<T>(accessToken, uri, fileStream, userAgent, query, cookies,
                                chunkedTransfer, headers, sent).ConfigureAwait(false);
                }
            }
            catch (WebException webException)
                when ((webException.Response as HttpWebResponse)?.StatusCode ==
                      HttpStatusCode.MethodNotAllowed)
            {
                // A 405 from the probe also leads to a direct upload. query is non-null here
                // because it was set before the probe was sent.
                if (fileStream.Position != 0)
                {
                    fileStream.Position = 0;
                }
                query.Remove(ContentServerSupportedQuery);
                return await NetworkHelper.PutFile<T>(accessToken, uri, fileStream, userAgent, query, cookies,
                    chunkedTransfer, headers, sent).ConfigureAwait(false);
            }
        }

        private static async Task DownloadContentAsync
            (ContentServerRedirectException contentServerRedirectException, string userAgent, string fileName)
        {
            HttpWebRequest contentServerRequest = GetContentServerRequest
            (contentServerRedirectException.ResponseHeaders, contentServerRedirectException.ResponseUri.Host, userAgent, ContentServerApiDownloadEndpoint);

            // The content-server request reuses the Content-Type that the API sent with the
            // redirect body.
            contentServerRequest.ContentType =
                contentServerRedirectException.ContentServerPack.Headers.ContentType.ToString();

            using (Stream contentServerRequestStream = await contentServerRequest.GetRequestStreamAsync().ConfigureAwait(false))
            {
                // The redirect body is posted unchanged, and the content server's response body is
                // then written to the file.
                await contentServerRedirectException.ContentServerPack.CopyToAsync(contentServerRequestStream).ConfigureAwait(false);
            }

            // FileMode.Create makes or truncates the file before the response is awaited. If the
            // request fails, the caller falls back to a direct download into the same fileName.
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                using (WebResponse contentServerResponse = await contentServerRequest.GetResponseAsync().ConfigureAwait(false))
                {
                    using (Stream contentServerResponseStream = contentServerResponse.GetResponseStream())
                    {
                        await contentServerResponseStream.CopyToAsync(fs).ConfigureAwait(false);
                    }
                }
            }
        }

        private static async Task<T> UploadContentAsync<T>(ContentServerRedirectException contentServerRedirectException, string userAgent, Stream fileStream)
        {
            HttpWebRequest contentServerRequest = GetContentServerRequest
                (contentServerRedirectException.ResponseHeaders, contentServerRedirectException.ResponseUri.Host, userAgent, ContentServerApiUploadEndpoint);

            // With write buffering off and chunked sending on, the multipart body streams from
            // fileStream without its length being needed up front.
            contentServerRequest.AllowWriteStreamBuffering = false;
            contentServerRequest.SendChunked = true;

            using (FileStreamContentWrapper content = new FileStreamContentWrapper(fileStream))
            {
                // The multipart body holds the redirect body first and the file second.
                using (MultipartContent multiPartContent = new MultipartContent
                    { contentServerRedirectException.ContentServerPack, content }) { 
                    long? contentLength = content.Headers.ContentLength;
                    contentServerRequest.ContentType = multiPartContent.Headers.ContentType.ToString();
                    using (Stream contentServerRequestStream = await contentServerRequest.GetRequestStreamAsync().ConfigureAwait(false)) {
                        await multiPartContent.CopyToAsync(contentServerRequestStream).ConfigureAwait(false);
                    }
                }
            }
            // The content server's JSON reply is deserialized into T with Json.NET's default
            // settings and becomes the method's result.
            using (WebResponse response = await contentServerRequest.GetResponseAsync().ConfigureAwait(false))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        using (JsonTextReader reader = new JsonTextReader(sr))
                        {
                            return JsonSerializer.CreateDefault().Deserialize<T>(reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A StreamContent whose Dispose does nothing, so the using blocks in UploadContentAsync
        /// leave the wrapped stream open for the caller to rewind or dispose.
        /// </summary>
        private class FileStreamContentWrapper : StreamContent
        {
            public FileStreamContentWrapper(Stream content) : base(content)
            {
            }

            protected override void Dispose(bool disposing)
            {
            }
        }

        internal static HttpWebRequest GetContentServerRequest(WebHeaderCollection headers, string ndApiHost, string userAgent, string contentServerApiEndpoint)
        {
            // The endpoint path starts with a slash, so combining it with the location URI
            // replaces any path in that URI while keeping its scheme, host and port.
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(
                 headers.GetContentServerLocationUri(), contentServerApiEndpoint));
            request.Method = HttpMethod.Post.Method;

            // Only headers whose names start with ND-, in any letter case, are copied from the
            // redirect response.
            foreach (var ndHeader in headers.GetNdHeaders())
            {
                request.Headers.Add(ndHeader.Key, ndHeader.Value);
            }

            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            // Carries the host of the redirect response URI, as passed in by both callers.
            request.Headers.Add(NdApiHost, ndApiHost);

            return request;
        }

        /// <summary>
        /// WebHeaderCollection derives from NameValueCollection, so this extension applies to the
        /// redirect headers. The query is lazy and runs only when the caller enumerates it.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetNdHeaders(this NameValueCollection webHeaderCollection)
        {
            return
                from key in webHeaderCollection.AllKeys
                where key.StartsWith("ND-", StringComparison.OrdinalIgnoreCase)
                select new System.Collections.Generic.KeyValuePair<string, string>(key, webHeaderCollection[key]);
        }

        private static Uri GetContentServerLocationUri(this
      NameValueCollection headers)
        {
            // A null collection, or an absent or empty NDContentServerLocation header, raises
            // ArgumentException, which the callers' catch blocks turn into the direct-transfer
            // fallback.
            if (headers != null)
            {
                string contentServerUri = headers[ContentServerLocationHeaderKey];
                if (!string.IsNullOrEmpty(contentServerUri))
                {
                    // new Uri throws UriFormatException for a relative or malformed value.
                    return new Uri(contentServerUri);
                }
            }
            throw new ArgumentException("HTTP Headers do not contain NDContentServerLocation header.");
        }
    }
}
