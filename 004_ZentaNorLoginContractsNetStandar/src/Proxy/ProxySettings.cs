/*
 * Proxy mode plus an optional address. GetWebProxyFromSettings turns it into an IWebProxy, which
 * GetProxyHandler then puts into an HttpClientHandler. Equality and hashing use both mode and
 * address, and DefaultSettings is one shared Automatic instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using ZentaNor.Login.Contracts.Enums;

namespace ZentaNor.Login.Contracts.Proxy
{
    public class ProxySettings
    {
        /// <summary>
        /// Built once on first access; its properties stay settable, so any change is seen by every
        /// DefaultSettings caller.
        /// </summary>
        private static readonly Lazy<ProxySettings> defaultProxySettingLazy = new Lazy<ProxySettings>(() => new ProxySettings { ProxyOption = ProxyOptions.Automatic });
        
        public ProxyOptions ProxyOption { get; set; }

        public Uri Address { get; set; }
        
        public static ProxySettings DefaultSettings => defaultProxySettingLazy.Value;

        public override int GetHashCode()
        {
            // Consistent with Equals: equal mode and address give equal hashes, and a null address
            // hashes by mode alone.
            return Address == null ? this.ProxyOption.GetHashCode() : this.ProxyOption.GetHashCode() ^ Address.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            ProxySettings newSettings = obj as ProxySettings;
            if (newSettings is null)
            {
                return false;
            }
            else if (object.Equals(newSettings.Address, this.Address))
            {
                // Reached only after object.Equals matched the addresses, where two null addresses
                // count as equal.
                return newSettings.ProxyOption.Equals(this.ProxyOption);
            }
            else
            {
                return false;
            }
        }

        public static IWebProxy GetWebProxyFromSettings(ProxySettings settings)
        {
            IWebProxy res;
            // Default and Custom share values with Automatic and Manual and take their branches;
            // any other value throws.
            switch (settings.ProxyOption)
            {
                case ProxyOptions.NoProxy:
                    res = new WebProxy();
                    break;
                case ProxyOptions.Automatic:
                    // The system proxy, used with the current user's default credentials.
                    res = WebRequest.GetSystemWebProxy();
                    res.Credentials = CredentialCache.DefaultCredentials;
                    break;
                case ProxyOptions.Manual:
                    res = new WebProxy(settings.Address);
                    res.Credentials = CredentialCache.DefaultCredentials;
                    break;
                default: throw new ArgumentOutOfRangeException();
            }

            return res;
        }

        public static HttpClientHandler GetProxyHandler(IWebProxy webProxy)
        {
            var cookieContainer = new CookieContainer();

            // Each call gets a fresh cookie container. Redirects are not followed, so 3xx
            // responses reach the caller, and UseProxy is off only for a null proxy.
            return new HttpClientHandler
            {
                CookieContainer = cookieContainer,
                UseCookies = true,
                UseDefaultCredentials = false,
                Proxy = webProxy,
                UseProxy = webProxy != null,
                AllowAutoRedirect = false
            };
        }
    }
}
