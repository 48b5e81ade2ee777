namespace VallaRel
{
    using System.Text.RegularExpressions;
    using VallaRel.Models;
    using System;
    using System.Threading.Tasks;


    public class DLP
    {
        internal string AccessToken { get; set; }
        internal string Host { get; set; }
        internal string Schema { get; set; }
        internal string UserAgent { get; set; }
        internal GetCookieContainer GetCookieContainer { get; set; }

        /// <summary>
        /// IMPORTANT: Currently Containers (aka Cabinets) and Contexts (aka Cabinet folders) are not supported;
        /// only Envelopes are suppoted.
        /// </summary>
        public async Task<DLPResponse> CheckDLPRule(string documentId, int documentNum, int? versionNumber, string repositoryId, string ruleId)
        {
            UriBuilder builder = new UriBuilder(Schema, Host, Schema.ToLower() == "http" ? 80 : 443, $"/v2/dp/{repositoryId}/rulecheck");

            DLPRequest request = new DLPRequest(ruleId, DlpObjectTypeEnum.Document,
                GetObjectReferenceForDlpRequest(documentId, documentNum, versionNumber), "1");

            return await NetworkHelper.Post<DLPResponse, DLPRequest>(AccessToken, builder.Uri.ToString(), request, UserAgent, null, GetCookieContainer, NetworkHelper.ContentType.Json);
        }

        /// <summary>
        /// Group 1 is the envelope id ending in ".nev"; the two optional "|digits" suffixes are
        /// captured separately and dropped on replacement.
        /// </summary>
        Regex envelopeIdRegex = new Regex(@"(^:?\w+:\w:\w:\w:\w:[\w_\- '\+!@#$%\^&()=~`\[\]\{\};,.]+\.nev)(\|\d+)?(\|\d*)?$");

        private string GetObjectReferenceForDlpRequest(string documentId, int documentNum, int? versionNumber)
        {
            // DLP currently only supports "doc num | version num" for envelopes
            // this is a shortcut:
            //    only adjust the documentId string if it is an Envelope and a version number is specified
            if (!versionNumber.HasValue || versionNumber.Value == 0)
            {
                return documentId;
            }

            // An id the pattern does not match comes back unchanged. Example:
            // "ab:c:d:e:f:x.nev|3|1" with documentNum 7 and version 2 becomes
            // "ab:c:d:e:f:x.nev|7|2".
            string result = envelopeIdRegex.Replace(documentId, match =>
            {
                if (!match.Groups[1].Success)
                {
                    return documentId;
                }

                return $"{match.Groups[1].Value}|{documentNum}|{versionNumber}";
            });
            return result;
        }
    }
}
