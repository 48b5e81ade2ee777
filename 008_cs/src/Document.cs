/*
 * Client for the document endpoints of the REST API. Each public method builds a URL from the
 * configured schema and host and turns every '/' in the document id into ':'. It then sends the
 * request through NetworkHelper or ContentServerHelper with the stored access token, user agent
 * and cookie supplier. The internal connection properties must be set before any call, because
 * Build and every request read them. Downloads clear the attributes of an existing target file
 * before writing to it.
 */
using VallaRel.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VallaRel
{
    public class Document
    {
        internal GetCookieContainer getCookieContainer { get; set; }
        internal string accessToken { get; set; }
        internal string host { get; set; }
        internal string schema { get; set; }
        internal string userAgent { get; set; }

        /// <summary>
        /// Used only by PutCreModInfo: null members are left out of the body, and dates are written
        /// in the Microsoft JSON date format.
        /// </summary>
        private static readonly JsonSerializerSettings creModInfoSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat
        };

        /// <summary>
        /// Gets the document information.
        /// </summary>
        /// <param name="documentId">envId|docNum (a '/' is sent as ':').</param>
        /// <param name="requestedAttributes">OptionalAttributes names; sent comma-separated as "select".</param>
        /// <param name="extraQueryArguments">Further query arguments.</param>
        public async Task<DocumentModel> GetDocumentInfo(string documentId, ICollection<string> requestedAttributes = null,
            NameValueCollection extraQueryArguments = null)
        {
            UriBuilder builder = Build($"/v2/document/{DocumentPath(documentId)}/info");
            NameValueCollection query = new NameValueCollection();
            if (requestedAttributes != null && requestedAttributes.Count > 0)
            {
                // Blank names are dropped and duplicates removed, case-sensitively, before
                // joining; e.g. {"a","","b","a"} gives select=a,b. If every name is blank, select
                // is still sent with an empty value.
                query.Add("select", string.Join(",", requestedAttributes.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct()));
            }
            if (extraQueryArguments != null)
            {
                // NameValueCollection.Add merges keys. An extra "select" therefore adds a second
                // value, and BuildUri sends it as a separate select pair.
                query.Add(extraQueryArguments);
            }

            return await NetworkHelper.Get<DocumentModel>(accessToken, builder.Uri.ToString(), userAgent, query, getCookieContainer);
        }

        /// <summary>
        /// Uploads <paramref name="fileStream"/> as version <paramref name="version"/> of the document,
        /// or as a new version when <paramref name="newVersion"/> is set.
        /// </summary>
        /// <returns>The JSON answer as a case-insensitive dictionary (e.g. "modified", "newVer", "versions").</returns>
        public async Task<Dictionary<string, object>> PutDocument(Stream fileStream, string documentId, int version, bool newVersion,
            NameValueCollection query = null, bool contentServerSupported = false)
        {
            // For example, version 3 targets .../3, while newVersion ignores version and targets
            // .../new.
            string action = newVersion ? "new" : version.ToString();
            UriBuilder builder = Build($"/v1/document/{DocumentPath(documentId)}/{action}");
            // The caller's collection is copied, so the one passed on is not the caller's own.
            NameValueCollection arguments = query == null ? new NameValueCollection() : new NameValueCollection(query);

            // NetworkHelper.PutFile sends a multipart upload with a single "file" part.
            Dictionary<string, object> result = contentServerSupported
                ? await ContentServerHelper.PutFileWithContentServerAsync<Dictionary<string, object>>(accessToken, builder.Uri.ToString(), fileStream, userAgent, arguments, getCookieContainer)
                : await NetworkHelper.PutFile<Dictionary<string, object>>(accessToken, builder.Uri.ToString(), fileStream, userAgent, arguments, getCookieContainer);

            // The answer is re-wrapped with a case-insensitive comparer, so "newVer" and "NewVer"
            // both match. A null result, e.g. from an empty response body, becomes an empty
            // dictionary.
            return result == null
                ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(result, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads version <paramref name="version"/> of document envId|docNum to <paramref name="fileName"/>,
        /// offering the content server. An attachment id hands over to <see cref="DownloadAttachment"/>.
        /// </summary>
        public async Task Download(string fileName, string documentId, int docNum, int version, string attachmentId = null,
            bool? addToRecent = null)
        {
            // A whitespace-only attachment id counts as no attachment.
            if (!string.IsNullOrWhiteSpace(attachmentId))
            {
                await DownloadAttachment(fileName, documentId, attachmentId, docNum, version);
                return;
            }

            // This path alone appends |docNum to the converted id, e.g. id "env/1", docNum 5,
            // version 2 builds the path /v1/Document/env:1|5/2.
            UriBuilder builder = Build($"/v1/Document/{DocumentPath(documentId)}|{docNum}/{version}");
            NameValueCollection query = new NameValueCollection();
            if (addToRecent.HasValue)
            {
                // Sent only when the caller gave a value; null omits the argument.
                query.Add("addtorecent", addToRecent.Value ? "true" : "false");
            }

            // Runs before the download so that writing over an existing read-only file does not
            // fail on its attributes.
            ClearReadOnly(fileName);
            await ContentServerHelper.GetFileWithContentServerAsync(accessToken, builder.Uri.ToString(), fileName, userAgent, query, getCookieContainer);
        }

        /// <summary>
        /// Downloads an attachment of the document to <paramref name="fileName"/>.
        /// The version is part of the id unless it is 0.
        /// </summary>
        public async Task DownloadAttachment(string fileName, string documentId, string attachmentId, int docNum, int version)
        {
            string id = DocumentPath(documentId);
            // Version 0 keeps the bare converted id; otherwise the id becomes id|docNum|version,
            // e.g. env:1|5|2.
            if (version != 0)
            {
                id = $"{id}|{docNum}|{version}";
            }
            // The attachment id gets the same '/' to ':' conversion as document ids.
            UriBuilder builder = Build($"/v2/document/{id}/attachment/{attachmentId.Replace('/', ':')}");

            ClearReadOnly(fileName);
            await NetworkHelper.GetFile(accessToken, builder.Uri.ToString(), fileName, userAgent, new NameValueCollection(), getCookieContainer);
        }

        /// <summary>
        /// Sets the created/modified information of the document.
        /// </summary>
        public async Task PutCreModInfo(string documentId, NdDocumentInformation data)
        {
            UriBuilder builder = Build($"/v1/document/{DocumentPath(documentId)}/creModInfo");
            string body = JsonConvert.SerializeObject(data, creModInfoSerializerSettings);

            // The already-serialized string goes out unchanged, because SendWithBody treats a
            // string body as ready JSON. The answer is read as object and dropped.
            await NetworkHelper.Put<object, string>(accessToken, builder.Uri.ToString(), body, userAgent, new NameValueCollection(), getCookieContainer, NetworkHelper.ContentType.Json);
        }

        /// <summary>
        /// Gets the information of one version of the document.
        /// </summary>
        public Task<NdVersionInfo> VersionInfo(string documentId, string version)
        {
            UriBuilder builder = Build($"/v1/document/{DocumentPath(documentId)}/{version}/info");
            return NetworkHelper.Get<NdVersionInfo>(accessToken, builder.Uri.ToString(), userAgent, new NameValueCollection(), getCookieContainer);
        }

        /// <summary>
        /// Checks the document in.
        /// </summary>
        public Task<object> CheckInDocument(string documentId)
        {
            // The id goes into the form body exactly as given, without the '/' to ':' conversion.
            UriBuilder builder = Build("/v1/document");
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "action", "checkin" },
                { "id", documentId }
            };
            return NetworkHelper.Post<object, Dictionary<string, string>>(accessToken, builder.Uri.ToString(), form, userAgent, null, getCookieContainer, NetworkHelper.ContentType.FormUrlEncoded);
        }

        private UriBuilder Build(string path)
        {
            // The port follows the scheme alone: 80 for "http" in any letter case, 443 for
            // anything else, e.g. "HTTPS" gives 443.
            return new UriBuilder(schema, host, schema.ToLower() == "http" ? 80 : 443, path);
        }

        private static string DocumentPath(string documentId)
        {
            // Every '/' is replaced, e.g. "a/b/c" gives "a:b:c". A null id throws
            // NullReferenceException.
            return documentId.Replace('/', ':');
        }

        private static void ClearReadOnly(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Normal replaces all attributes, not only read-only.
                File.SetAttributes(fileName, FileAttributes.Normal);
            }
        }
    }
}
