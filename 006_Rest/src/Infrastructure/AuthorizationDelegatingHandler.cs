/*
 * Adds a bearer token to outgoing requests that have no Authorization header yet, taking it from
 * the OAuth service for the current host settings. When the server answers 401, the handler strips
 * the header and asks the OAuth service to invalidate that token, so a later call fetches a fresh
 * one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using ZentaNor.MileVio.Common;

namespace ZentaNor.MileVio.Rest.Infrastructure;

internal class AuthorizationDelegatingHandler : DelegatingHandler
{
    private readonly IOAuthService oAuthService;
    private readonly IHostSettingsProvider hostSettingsProvider;

    public AuthorizationDelegatingHandler([NotNull] IOAuthService oAuthService,
                                          [NotNull] IHostSettingsProvider hostSettingsProvider)
    {
        this.oAuthService = oAuthService ?? throw new ArgumentNullException(nameof(oAuthService));
        this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request that already carries credentials, such as an explicit bearer or basic-auth
        // header, passes through untouched and is never invalidated on 401.
        if (request.Headers.Authorization != null)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var accessToken = await oAuthService.GetAccessTokenAsync(hostSettingsProvider.GetCurrentSettings());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // If the same message is sent again through this handler, removing the header makes it
            // fetch a new token instead of taking the early-return path with the rejected one. The
            // 401 response itself is still returned to the caller.
            request.Headers.Remove(HttpRequestHeader.Authorization.ToString());
            oAuthService.InvalidateSessionToken(accessToken);
        }

        return response;
    }
}
