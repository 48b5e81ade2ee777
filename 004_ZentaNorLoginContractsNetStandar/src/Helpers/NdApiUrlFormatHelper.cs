/*
 * Converts between a bare host name and its HTTPS API address, which is the host with an "api."
 * prefix and a trailing slash.
 */
using System;

namespace ZentaNor.Login.Contracts.Helpers
{
    public static class NdApiUrlFormatHelper
    {
        private const string BASE_URI_API_PREFIX = "api.";
        private const string BASE_URI_FORMAT_STRING = "https://{0}{1}/";

        public static Uri GetApiUriForHost(string host)
        {
            return new Uri(GetApiUrlForHost(host));
        }

        public static string GetApiUrlForHost(string host)
        {
            return string.Format(BASE_URI_FORMAT_STRING, BASE_URI_API_PREFIX, host);
        }

        public static string GetApiHostForUri(Uri baseUri)
        {
            var host = baseUri.Host;

            // The prefix match ignores case, so API.example.com yields example.com, and a host
            // without the prefix is returned unchanged.
            if (!host.StartsWith(BASE_URI_API_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return host;
            }

            return host.Substring(BASE_URI_API_PREFIX.Length);
        }
    }
}
