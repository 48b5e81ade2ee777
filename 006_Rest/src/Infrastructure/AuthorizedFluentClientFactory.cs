/*
 * Builds one REST client whose pipeline adds an authorized policy handler and the bearer-token
 * handler after the base factory's common policy handler, and caches it. Callers share that
 * instance under a lock until the base URI or proxy settings change, which triggers a rebuild.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Rest.Contracts;
using Microsoft.Extensions.Http;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.Rest.Infrastructure;

public class AuthorizedFluentClientFactory : FluentClientFactory, IAuthorizedFluentClientFactory
{
    #region Public constructor

    public AuthorizedFluentClientFactory([NotNull] IOAuthService oAuthService,
                                         [NotNull] IHostSettingsProvider hostSettingsProvider,
                                         [NotNull] ISettingsManager settingsManager,
                                         [NotNull] IAuthorizedPolicyProvider policyProvider,
                                         [NotNull] ICommonPolicyProvider commonPolicyProvider)
        :base(hostSettingsProvider, settingsManager, commonPolicyProvider)
    {
        this.oAuthService = oAuthService;
        this.policyProvider = policyProvider;
        restClientCreationLocker = new object();
    }

    #endregion

    #region Public methods

    public IClient CreateAuthorizedFluentClient([NotNull] string baseUri, [NotNull] IProxySettings proxySettings)
    {
        ArgumentException.ThrowIfNullOrEmpty(baseUri, nameof(baseUri));
        ArgumentNullException.ThrowIfNull(proxySettings);

        // The lock makes the compare-and-replace atomic, so concurrent callers with the same
        // settings cannot each build a client.
        lock (restClientCreationLocker)
        {
            var newRestClientKey = GenerateKeyForRestClient(baseUri, proxySettings);
            // The comparison ignores case, so URIs that differ only in letter case reuse one
            // client. Only one client is cached, so alternating between two keys rebuilds on every
            // switch.
            if (!string.Equals(restClientKey, newRestClientKey, StringComparison.OrdinalIgnoreCase))
            {
                restClient = InitializeRestClient(baseUri);
                restClientKey = newRestClientKey;
            }

            return restClient;
        }
    }

    #endregion

    #region Private methods

    private IClient InitializeRestClient(string baseUri)
    {
        ArgumentException.ThrowIfNullOrEmpty(baseUri, nameof(baseUri));
        // The authorized policy handler is listed before the authorization handler, and
        // CreateHttpClient places both after its common policy handler.
        return CreateFluentClient(baseUri, new PolicyHttpMessageHandler(policyProvider.GetPolicy()),
            new AuthorizationDelegatingHandler(oAuthService, hostSettingsProvider));
    }

    private string GenerateKeyForRestClient(string baseUri, IProxySettings proxySettings)
    {
        // Example: base URI B, option NoProxy, host h and port 8080 give "B_NoProxy_h_8080". The
        // proxySettings argument only feeds this key; the HttpClient takes its proxy from
        // hostSettingsProvider.
        return $"{baseUri}_{proxySettings.ProxyOption}_{proxySettings.ProxyHost}_{proxySettings.ProxyPort}";
    }

    #endregion

    #region Private fields

    private IOAuthService oAuthService;

    private IAuthorizedPolicyProvider policyProvider;
    private readonly object restClientCreationLocker;
    private IClient? restClient;
    private string? restClientKey;

    #endregion
}
