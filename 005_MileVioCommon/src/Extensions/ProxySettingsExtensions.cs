using System.Net;
using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.Common.Extensions;

/// <summary>
/// Extension methods for proxy setting
/// </summary>
public static class ProxySettingsExtensions
{
    /// <summary>
    /// Gets <see cref="IWebProxy"/> from proxy settings that are set in application
    /// </summary>
    /// <param name="settings">The proxy settings</param>
    /// <returns>Web proxy instance</returns>
    public static IWebProxy GetWebProxyFromSettings(this IProxySettings settings)
    {
        IWebProxy webProxy;

        switch (settings.ProxyOption)
        {
            case ProxyOptions.NoProxy:
                // A WebProxy with no address sends requests directly, bypassing any proxy.
                webProxy = new WebProxy();
                break;
            case ProxyOptions.Automatic:
                webProxy = WebRequest.GetSystemWebProxy();
                // Uses the system proxy configuration with the current user's default credentials.
                webProxy.Credentials = CredentialCache.DefaultCredentials;
                break;
            case ProxyOptions.Manual:
                // Host and port are not checked here; a bad host fails when the proxy URI is
                // built.
                webProxy = new WebProxy(settings.ProxyHost, settings.ProxyPort)
                {
                    Credentials = CredentialCache.DefaultCredentials
                };
                break;
            default:
                // Values other than the three listed options throw; there is no fallback.
                throw new ArgumentOutOfRangeException();
        }

        return webProxy;
    }
}
