using VallaRel.Models;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;


namespace VallaRel
{
    /// <summary>
    /// accessToken, host, schema and userAgent are set by API; getCookieContainer is called on each
    /// request, so API.useCookies at call time decides cookie reuse.
    /// </summary>
    public class Cabinet
    {
        internal GetCookieContainer getCookieContainer { get; set; }
        internal string accessToken { get; set; }
        internal string host { get; set; }
        internal string schema { get; set; }
        internal string userAgent { get; set; }

        private static readonly char[] trimChars = { '.', ' ', '\t', '\n', '\r' };

        public async Task<NdCabinetSettings> Settings(string id)
        {
            // Only a scheme of exactly "http", ignoring case, uses port 80; any other value uses
            // 443. The id is placed into the path as given.
            UriBuilder builder = new UriBuilder(schema, host, schema.ToLower() == "http" ? 80 : 443, $"/v1/cabinet/{id}/settings");
            // Empty collection, so no query string is added.
            NameValueCollection query = new NameValueCollection();

            return await NetworkHelper.Get<NdCabinetSettings>(accessToken, builder.Uri.ToString(), userAgent, query, getCookieContainer);
        }

        /// <summary>
        /// Gets the session value for the given entity ID.
        /// </summary>
        /// <param name="eId">
        /// The entity ID that identifies the user context.
        /// </param>
        /// <returns>NdSessionValueInfo object which represents the response body for the API.</returns>
        public async Task<NdSessionValueInfo> GetMileVioSessionValue(string eId)
        {
            // The eId becomes a path segment as given, so a value containing '/' changes the
            // route.
            UriBuilder builder = new UriBuilder(schema, host, schema.ToLower() == "http" ? 80 : 443, $"/v2/user/eid/{eId}");
            NameValueCollection query = new NameValueCollection();

            return await NetworkHelper.Get<NdSessionValueInfo>(accessToken, builder.Uri.ToString(), userAgent, query, getCookieContainer);
        }

        /// <summary>
        /// Get if the user has an Advanced Authentication enabled or disabled.
        /// </summary>
        /// <returns>If user has AA.</returns>
        public async Task<bool> GetAdvancedAuthenticationEnabled()
        {
            UriBuilder builder = new UriBuilder(schema, host, schema.ToLower() == "http" ? 80 : 443, "/v2/user/apa");
            NameValueCollection query = new NameValueCollection();

            // The response body is deserialized directly as a boolean.
            return await NetworkHelper.Get<bool>(accessToken, builder.Uri.ToString(), userAgent, query, getCookieContainer);
        }
    }
}
