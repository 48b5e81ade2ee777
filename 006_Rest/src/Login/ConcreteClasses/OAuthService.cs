/*
 * Exchanges an authorization code or a refresh token for new access and refresh tokens, stores
 * them, hands out the access token, and revokes both tokens on request. A volatile flag marks the
 * stored access token as unusable: it starts set, is cleared only after tokens are saved, and is
 * set again when a 401 is reported for the token still in storage. Refresh runs under a static
 * semaphore, with the flag checked before and after taking it, so a burst of callers triggers one
 * refresh while the rest wait and then read the stored token.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Extensions;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common.Models;
using ZentaNor.MileVio.Rest.Contracts;
using ZentaNor.Login.Contracts.Models.Rest;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses;

public class OAuthService : IOAuthService
{
    #region Private constants

    private const string GrantType = "grant_type";
    private const string RefreshToken = "refresh_token";
    private const string AccessToken = "access_token";
    private const string TokenHintParamName = "token_type_hint";
    private const string TokenParamName = "token";
    private const string RedirectUrl = "redirect_uri";
    private const string Code = "code";
    private const string AuthorizationCode = "authorization_code";
    private const string OAuth = "/v1/OAuth";
    private const string Revoke = "/v2/OAuth/revoke";

    #endregion

    #region Private fields

    private readonly IFluentClientFactory fluentClientFactory;
    private readonly IAuthorizationDataStorage tokenStorage;
    private readonly ILogger logger;
    /// <summary>
    /// The field is volatile so the unlocked fast checks on other threads see writes without taking
    /// the semaphore.
    /// </summary>
    private volatile bool isTokenInvalidated;
    /// <summary>
    /// The semaphore is static with a count of one, so all instances in the process run only one
    /// refresh or invalidation at a time.
    /// </summary>
    private static readonly SemaphoreSlim locker = new(1);

    #endregion

    #region Public constructor

    /// <summary>
    /// Creates instance of <see cref="OAuthService"/> class
    /// </summary>
    /// <param name="fluentClientFactory"><see cref="IFluentClientFactory"/> instance to create a fluent client.</param>
    /// <param name="tokenStorage"><see cref="IAuthorizationDataStorage"/> to store or get session tokens.</param>
    public OAuthService([NotNull] IFluentClientFactory fluentClientFactory, [NotNull] IAuthorizationDataStorage tokenStorage,
                        [NotNull] ILogger logger)
    {
        this.fluentClientFactory = fluentClientFactory ?? throw new ArgumentNullException(nameof(fluentClientFactory));
        this.tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Starting invalidated makes the first GetAccessTokenAsync refresh from the stored refresh
        // token.
        isTokenInvalidated = true;
    }

    /// <summary>
    /// Invalidate session token only if tokens from storage match this token
    /// </summary>
    /// <param name="token"></param>
    public void InvalidateSessionToken(string token)
    {
        //fast check.
        if (!token.Equals(tokenStorage.GetAccessToken()))
        {
            // Suppose a request sent with token A gets its 401 after another thread has stored
            // token B. The flag is left alone, so B is not refreshed again.
            return;
        }

        locker.Wait();
        try
        {
            //check again after lock.
            if (!token.Equals(tokenStorage.GetAccessToken()))
            {
                // The token is checked again under the semaphore because a refresh may have stored
                // a new token between the first check and acquiring the lock.
                return;
            }

            isTokenInvalidated = true;
        }
        finally
        {
            locker.Release();
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Returns the access token.
    /// </summary>
    /// <param name="hostInfo"></param>
    public async Task<string> GetAccessTokenAsync(HostInfo hostInfo)
    {
        if (isTokenInvalidated)
        {
            // The semaphore stays held across the awaited refresh, so other callers block here
            // until the refresh finishes.
            locker.Wait();
            try
            {
                // A caller that waited while another thread refreshed finds the flag cleared and
                // skips a duplicate refresh.
                if (isTokenInvalidated)
                {
                    logger.LogDebug("OAuth session is expired or invalid");

                    //refresh session tokens is mandatory operation for all further requests. So lock other requests while this is in progress.
                    if (!await RefreshSessionTokensAsync(hostInfo).ConfigureAwait(false))
                    {
                       // On failure the flag stays set, so the next call tries again. Meanwhile
                       // this call returns whatever storage holds, possibly cleared by the
                       // refresh.
                       logger.LogError("Failed to obtain new access token.");
                    }
                }
            }
            finally
            {
                locker.Release();
            }
        }

        // The token is read from storage on every path, whether or not a refresh ran or succeeded.
        return tokenStorage.GetAccessToken();
    }

    /// <summary>
    /// Revokes the access and refresh tokens.
    /// </summary>
    /// <param name="hostInfo">HostInfo object.</param>
    public async Task<bool> RevokeSessionTokensAsync([NotNull] HostInfo hostInfo)
    {
        try
        {
            // The client is created with no extra handlers, so RevokeTokenAsync sets the bearer
            // header itself.
            var fluentClient = fluentClientFactory.CreateFluentClient(
                hostInfo.GetApiUrl()
            );

            // The refresh token is revoked first, so the access token, which is sent as the bearer
            // on both calls, is revoked last.
            var refreshRevokeResult = await RevokeTokenAsync(fluentClient, tokenStorage.GetRefreshToken()!, RefreshToken).ConfigureAwait(false);
            var accessRevokeResult = await RevokeTokenAsync(fluentClient, tokenStorage.GetAccessToken()!, AccessToken).ConfigureAwait(false);
            // A successful access revoke marks the token invalid, so the next GetAccessTokenAsync
            // attempts a refresh. The stored tokens themselves are not cleared here.
            isTokenInvalidated = accessRevokeResult.Revoked;

            // Returns true only if both revokes report success. Any exception, including an HTTP
            // error status, is logged and yields false.
            return refreshRevokeResult.Revoked && accessRevokeResult.Revoked;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Revoke tokens attempt failed.");
        }

        return false;
    }

    /// <summary>
    /// Obtains tokens by code and stores them.
    /// Used by full OAuth process.
    /// </summary>
    public async Task<bool> ObtainTokensByCodeAsync([NotNull] string code, [NotNull] HostInfo hostInfo,
                                                    [NotNull] string redirectUrl, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(code, Code);
        ArgumentNullException.ThrowIfNull(hostInfo);

        try
        {
            logger.LogDebug("Attempting to get session tokens by authorization code.");
            var bodyArguments = new Dictionary<string, string>
            {
                { GrantType, AuthorizationCode },
                { Code, code },
                { RedirectUrl, redirectUrl }
            };

            // Posts a form-encoded authorization_code grant to the API base URL plus /v1/OAuth,
            // with the client ID and secret sent as HTTP basic authentication.
            var refreshTokenResponse = await fluentClientFactory.CreateFluentClient(hostInfo.GetApiUrl())
                                                   .PostAsync($"{hostInfo.GetApiUrl()}{OAuth}")
                                                   .WithBody(x => x.FormUrlEncoded(bodyArguments))
                                                   .WithBasicAuthentication(hostInfo.ClientId, hostInfo.ClientSecret)
                                                   .WithCancellationToken(cancellationToken)
                                                   .As<NdRefreshTokenResponse>().ConfigureAwait(false);

            // SaveSessionTokens throws if either token is empty. The catch below turns that,
            // cancellation and HTTP errors into false.
            SaveSessionTokens(new AuthorizationTokensModel
            {
                AccessToken = refreshTokenResponse.AccessToken,
                RefreshToken = refreshTokenResponse.RefreshToken,
                TokenType = refreshTokenResponse.TokenType,
                ExpiresIn = refreshTokenResponse.ExpiresIn
            });

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Obtain tokens by authorization code attempt failed.");
        };

        return false;
    }

    /// <summary>
    /// Refreshes session tokens.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RefreshSessionTokensAsync(HostInfo hostInfo)
    {
        try
        {
            logger.LogDebug("Refreshing OAuth session tokens");

            var refreshToken = tokenStorage.GetRefreshToken();
            // With no refresh token there is nothing to exchange, so storage is cleared and false
            // is returned without sending a request.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                tokenStorage.SaveTokens(null);
                logger.LogDebug("Refresh token was not found in the storage.");

                return false;
            }

            var bodyArguments = new Dictionary<string, string>
            {
                { GrantType, RefreshToken },
                { RefreshToken, refreshToken }
            };

            // Same form post as the code exchange, but to the relative OAuth path with grant_type
            // refresh_token and no cancellation token.
            var refreshTokenResponse = await fluentClientFactory.CreateFluentClient(hostInfo.GetApiUrl())
                                                       .PostAsync(OAuth)
                                                       .WithBody(x => x.FormUrlEncoded(bodyArguments))
                                                       .WithBasicAuthentication(hostInfo.ClientId, hostInfo.ClientSecret)
                                                       .As<NdRefreshTokenResponse>().ConfigureAwait(false);

            // The refresh token from the response replaces the stored one, and saving clears the
            // invalid flag.
            SaveSessionTokens(new AuthorizationTokensModel
            {
                AccessToken = refreshTokenResponse.AccessToken,
                RefreshToken = refreshTokenResponse.RefreshToken,
                TokenType = refreshTokenResponse.TokenType,
                ExpiresIn = refreshTokenResponse.ExpiresIn
            });

            return refreshTokenResponse is not null;
        }
        /*Client should re-login if Unauthorized.*/
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            // A 400 or 401 means the refresh token was rejected, so all stored tokens are dropped
            // and the next refresh finds none.
            tokenStorage.SaveTokens(null);
            logger.LogDebug("Refresh session token failed. Refresh token removed: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Other failures are only logged. For an AggregateException each inner exception is
            // logged separately, and returning true from Handle means nothing is rethrown.
            if (ex is not AggregateException aex)
            {
                logger.LogError($"Refresh session tokens failed: {ex.Message}");
            }
            else
            {
                aex.Handle(innerException =>
                {
                    logger.LogError($"Refresh session tokens failed: {innerException.Message}");

                    return true;
                });
            }
        }

        return false;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Saves <see cref="AuthorizationTokensModel"/> into storage.
    /// </summary>
    /// <param name="oAuthSessionTokens">OAuth session tokens that contains access and refresh tokens.</param>
    private void SaveSessionTokens(AuthorizationTokensModel oAuthSessionTokens)
    {
        if (oAuthSessionTokens == null || string.IsNullOrEmpty(oAuthSessionTokens.AccessToken) ||
            string.IsNullOrEmpty(oAuthSessionTokens.RefreshToken))
        {
            // Throws even for a non-null model whose access or refresh token is empty, so an
            // incomplete response is never stored.
            throw new ArgumentNullException(nameof(oAuthSessionTokens));
        }

        tokenStorage.SaveTokens(oAuthSessionTokens);
        // The flag is cleared only after SaveTokens returns, so if storing throws, the token stays
        // marked invalid.
        isTokenInvalidated = false;
    }

    /// <summary>
    /// Revokes the token.
    /// </summary>
    /// <param name="fluentClient"><see cref="IClient"/> instance to create a fluent client.</param>
    /// <param name="token">The token.</param>
    /// <param name="tokenHint">The token type hint.</param>
    private async Task<NdRevokeTokenResponse> RevokeTokenAsync(IClient fluentClient, string token, string tokenHint)
    {
        var bodyArguments = new Dictionary<string, string>
        {
            { TokenParamName, token },
            { TokenHintParamName, tokenHint }
        };

        // Each revoke call authenticates with the currently stored access token as bearer and
        // cannot be cancelled.
        return await fluentClient.PostAsync(Revoke)
                                 .WithBearerAuthentication(tokenStorage.GetAccessToken()!)
                                 .WithBody(x => x.FormUrlEncoded(bodyArguments))
                                 .WithCancellationToken(CancellationToken.None)
                                 .As<NdRevokeTokenResponse>().ConfigureAwait(false);
    }

    #endregion
}
