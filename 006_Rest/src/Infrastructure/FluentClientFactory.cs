/*
 * Creates Pathoschild fluent REST clients over an HttpClient whose handler list is built here. The
 * list holds the common policy handler first, then any caller-supplied handlers, then an optional
 * content-server handler, ending in an HttpClientHandler set up for the host's proxy. The timeout
 * is read once in the constructor, while proxy and content-server support are read each time a
 * client is created. Derived factories reuse CreateHttpClient and hostSettingsProvider to add
 * their own handlers.
 */
using System.Diagnostics.CodeAnalysis;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;
using ZentaNor.MileVio.Common.Extensions;
using ZentaNor.MileVio.Rest.Contracts;
using ZentaNor.Rest.ContentServerHandler;
using Microsoft.Extensions.Http;
using System.Net.Http;
using System.Collections.Generic;
using System;
using ZentaNor.MileVio.Rest.Infrastructure.Filters;
using Pathoschild.Http.Client;
using Pathoschild.Http.Client.Extensibility;

namespace ZentaNor.MileVio.Rest.Infrastructure;

public class FluentClientFactory : IFluentClientFactory
{
    protected readonly IHostSettingsProvider hostSettingsProvider;
    private readonly ISettingsManager settingsManager;
    private readonly ICommonPolicyProvider restApiPolicyProvider;
    private readonly TimeSpan maxRequestTimeout;

    public FluentClientFactory([NotNull] IHostSettingsProvider hostSettingsProvider, [NotNull] ISettingsManager settingsManager,
                               [NotNull] ICommonPolicyProvider restApiPolicyProvider)
    {
        this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
        this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        this.restApiPolicyProvider = restApiPolicyProvider ?? throw new ArgumentNullException(nameof(restApiPolicyProvider));
        // Because this is read once, a changed setting only affects factories created afterwards.
        maxRequestTimeout = TimeSpan.FromSeconds(
            settingsManager.GetMaxRequestTimeoutSeconds()
        );
    }

    public IClient CreateFluentClient([NotNull] string baseUri, params DelegatingHandler[] additionalHandlers)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUri, nameof(baseUri));

        // The Uri constructor throws UriFormatException for a relative or malformed string,
        // because no base is supplied.
        var uri = new Uri(baseUri);
        var httpClient = CreateHttpClient(uri, additionalHandlers);

        var fluentClient = new FluentRestClient(uri, httpClient);
        fluentClient.SetUserAgent(EnvironmentHelper.UserAgent);

        // Removing the library's default error filter stops it from throwing its own ApiException
        // on failed responses. Status checking is then done in FluentRestClient.SendImplAsync.
        fluentClient.Filters.Remove<DefaultErrorFilter>();
        fluentClient.Filters.Add(new SetApiHostFilter(hostSettingsProvider));

        return fluentClient;
    }

    protected HttpClient CreateHttpClient(Uri baseUri, IEnumerable<DelegatingHandler>? additionalHandlers = null)
    {
        var handler = new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            Proxy = hostSettingsProvider.ProxySettings.GetWebProxyFromSettings(),
            UseProxy = hostSettingsProvider.ProxySettings.ProxyOption != ProxyOptions.NoProxy
        };

        var clientPolicyHandler = new PolicyHttpMessageHandler(restApiPolicyProvider.GetPolicy());

        var handlers = new List<DelegatingHandler> { clientPolicyHandler };
        if (additionalHandlers is not null)
        {
            handlers.AddRange(additionalHandlers);
        }

        if (settingsManager.GetContentServerSupported())
        {
            var options = ContentServerDelegatingHandlerOptions.AddPnotesToRecent |
                          ContentServerDelegatingHandlerOptions.RedirectMobileDownload;

            handlers.Add(new ContentServerDelegatingHandler(options));
        }

        var httpClient = HttpClientFactory.Create(handler, handlers.ToArray());
        httpClient.BaseAddress = baseUri;
        // The timeout is 30 s longer than the configured maximum, so 60 s configured gives 90 s.
        httpClient.Timeout = maxRequestTimeout.Add(TimeSpan.FromSeconds(30));

        return httpClient;
    }
}
