/*
 * Turns stored proxy configuration into the ProxySettings used for requests, building an HTTP
 * proxy address only for the Custom option with a valid host.
 */
using System;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Proxy;

namespace ZentaNor.Login.Helpers
{
    public static class ProxyHelper
    {
        /// <summary>
        /// Used to return a safe ToString representation of an absolute Uri
        /// without the last "/" character when the Uri is proxyAddress.
        /// If proxyAddress is null, an ArgumentException is thrown.
        /// </summary>       
        private static string GetProxySafeString(Uri proxyAddress)
        {
            if (proxyAddress == null)
            {
                throw new ArgumentException("proxyAddress can't be null");
            }

            return proxyAddress.ToString().TrimEnd('/');
        }

        /// <summary>
        /// Resets the caller's settings object in place, so a rejected custom proxy is also dropped
        /// from the source settings.
        /// </summary>
        private static void SetProxySettingsToDefault(IProxySettings proxy)
        {
            proxy.ProxyOption = ProxyOptions.Default;
            proxy.ProxyPort = 0;
            proxy.ProxyHost = string.Empty;
        }

        public static ProxySettings ConvertProxySettings(IProxySettings proxy)
        {
            Uri proxyAddress = null;
            // Any other option passes through with a null address.
            if (proxy.ProxyOption == ProxyOptions.Custom)
            {
                try
                {
                    if (IsHostNameValid(proxy.ProxyHost))                    
                        proxyAddress = new UriBuilder(Uri.UriSchemeHttp, proxy.ProxyHost, proxy.ProxyPort).Uri;                    
                    else                    
                        SetProxySettingsToDefault(proxy);                    
                }
                catch (Exception)
                {
                    // A UriBuilder failure, such as an out-of-range port, is handled like an
                    // invalid host.
                    proxyAddress = null;                    
                    SetProxySettingsToDefault(proxy);
                }                
            }
            // ProxyOption is read after any reset, so a rejected custom proxy comes back as
            // Default with no address.
            return new ProxySettings
            {
                ProxyOption = proxy.ProxyOption,
                Address = proxyAddress
            };
        }

        public static bool IsHostNameValid(string proxyHost)
        {
            // CheckHostName returns Unknown for null, empty or malformed names; DNS names and IP
            // addresses are accepted.
            return Uri.CheckHostName(proxyHost) != UriHostNameType.Unknown;
        }
    }
}
