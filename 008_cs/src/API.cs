/*
 * Holds the connection settings shared by the API clients. The constructor copies the token, host,
 * scheme and user agent into the document, cabinet and DLP clients, and gives each one a delegate
 * that picks the cookie container for every request. The static constructor sets TLS 1.2 as the
 * process-wide security protocol before any instance exists.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using VallaRel.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VallaRel
{
    public class API
    { 
        [ThreadStatic]
        public static WebHeaderCollection lastResponseHeaders;
        public static int Timeout = 100;
        public static Func<bool, string> ShowLoginForm;
        internal CookieContainer cookies { get; set; }
        internal string accessToken { get; set; }
        internal string host { get; set; }
        internal string schema { get; set; }
        public Document document { get; private set; }
        public Cabinet cabinet { get; private set; }
        public DLP dlp { get; private set; }
        internal string userAgent { get; set; }
        public bool useCookies { get; set; }

        static API()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public API(string accessToken, string host, string userAgent, Schema schema = Schema.Https)
        {
            this.accessToken = accessToken;
            this.host = host;
            // Any value other than Schema.Http maps to "https".
            this.schema = schema == Schema.Http ? "http" : "https";
            this.userAgent = userAgent;
            document = new Document { accessToken = accessToken, host = host, schema = this.schema, getCookieContainer = this.getCookieContainer, userAgent = userAgent };
            cabinet = new Cabinet { accessToken = accessToken, host = host, schema = this.schema, getCookieContainer = this.getCookieContainer, userAgent = userAgent };
            dlp = new DLP() { AccessToken = accessToken, Host = host, Schema = this.schema, GetCookieContainer = this.getCookieContainer, UserAgent = userAgent };
            // The clients already hold a delegate to getCookieContainer, which reads this field
            // and useCookies on every call, so assigning it after them still takes effect.
            cookies = new CookieContainer();
            useCookies = true;
        }

        public void addCookies(CookieCollection cookies)
        {
            this.cookies.Add(cookies);
        }

        private CookieContainer getCookieContainer()
        {
            // With useCookies false, each call gets a new empty container, so no cookies carry
            // over between requests.
            return useCookies ? cookies : new CookieContainer();
        }
    }
}
