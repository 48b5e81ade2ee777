/*
 * Wraps an HTTP 300 response from the API as a WebException, keeping its headers, URI and body so
 * they can be reposted to a content server.
 */
using System;
using System.Net.Http;
using System.Net;
using System.IO;
using System.Net.Http.Headers;

namespace VallaRel
{
    internal class ContentServerRedirectException : WebException
    {
        private const string ContentTypeHeaderKey = "Content-Type";

        public ContentServerRedirectException(HttpWebResponse httpWebResponse): base("The remote server returned Multiple Choices Redirect (300).")
        {
            // Only status 300 is accepted; any other status raises ArgumentException.
            if (httpWebResponse.StatusCode != HttpStatusCode.Ambiguous)
            {
                throw new ArgumentException("The StatusCode must be Multiple Choices Redirect (300).", nameof(httpWebResponse));
            }

            ResponseHeaders = httpWebResponse.Headers;
            ResponseUri = httpWebResponse.ResponseUri;
            // The body is read fully here, so the response stream is consumed and the content can
            // be sent later.
            using (StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream()))
            {
                ContentServerPack = new StringContent(sr.ReadToEnd());
            }

            // StringContent sets a text/plain type by default, so that type is cleared and the
            // server's own Content-Type is copied instead.
            ContentServerPack.Headers.ContentType = null; 
            ContentServerPack.Headers.Add(ContentTypeHeaderKey, httpWebResponse.Headers[ContentTypeHeaderKey]); 
        }

        public Uri ResponseUri { get; }
        public WebHeaderCollection ResponseHeaders { get; }
        public StringContent ContentServerPack { get; }
    }
}
