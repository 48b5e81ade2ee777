/*
 * Request filter that sends requests to the API host from the current host settings, replacing
 * scheme, host and port while keeping path and query. Requests with no host, or with a host equal
 * to the API host ignoring case, are rewritten; any other host is left as it is.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ZentaNor.MileVio.Common;
using Pathoschild.Http.Client;
using Pathoschild.Http.Client.Extensibility;

namespace ZentaNor.MileVio.Rest.Infrastructure.Filters;

internal class SetApiHostFilter : IHttpFilter
{
    private readonly IHostSettingsProvider hostSettingsProvider;

    public SetApiHostFilter([NotNull] IHostSettingsProvider hostSettingsProvider)
    {
        this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
    }

    public void OnRequest(IRequest request)
    {
        var requestUri = request.Message.RequestUri;
        var builder = new UriBuilder(requestUri);
        
        // Settings are read on every request, so a changed API URL takes effect on the next call.
        var apiUri = new Uri(hostSettingsProvider.GetCurrentSettings().GetApiUrl());

        if (!string.IsNullOrEmpty(requestUri.Host) &&
            !apiUri.Host.Equals(requestUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        
        builder.Scheme = apiUri.Scheme;
        builder.Host = apiUri.Host;
        builder.Port = apiUri.Port;
        
        request.Message.RequestUri = builder.Uri;
    }

    /// <summary>
    /// Responses pass through unchanged.
    /// </summary>
    public void OnResponse(IResponse response, bool httpErrorAsException)
    {
    }
}
