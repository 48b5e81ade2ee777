/*
 * Drives the OAuth login flow on top of the lower-level OAuth client. It builds the authorization
 * and logout URIs for the current host, takes the authorization code from a redirect and exchanges
 * it for tokens, and also refreshes, revokes and reads user info. Credentials come from the caller
 * or the host settings; for refresh they can also come from a client context stored in the call
 * context. When a needed code or token is empty, the public methods return null without calling
 * the server. Refreshing runs through the locker keyed by client id, and new tokens are written to
 * authentication storage only when the refresh succeeds.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Exceptions;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Messages;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Helpers;

namespace ZentaNor.Login.BusinessLogic
{
    public class OAuthUtilities : IOAuthUtilities
    {
        private const string CodeParameter = "code";
        /// <summary>
        /// There are two redirect targets: the https one used with forceND2 and the custom-scheme
        /// one used for the system browser. GetValidRedirectUriFromUri chooses between them by
        /// prefix.
        /// </summary>
        private const string ValidRedirectUri = "https://localhost/";
        private const string ValidRedirectUriForDefaultSystemBrowser = "milevio://OAuthCallback";
        /// <summary>
        /// Placeholders are {0} host name, {1} client id, {2} redirect URI, {3} optional whr part,
        /// {4} state and {5} optional forceND2 flag. Parts {3} and {5} begin with "&amp;", so empty
        /// strings still leave a well-formed query.
        /// </summary>
        private const string OauthUriFormat = "https://{0}/neWeb2/OAuth.aspx?ie7warn=N&client_id={1}&scope=full&response_type=code&redirect_uri={2}{3}&state={4}{5}";
        private const string LogoutUri = "https://{0}/neWeb2/mobile/logout.aspx";
        private const string LoginAbsolutePath = "/neWeb2/mobile/login.aspx";
        private const string WhrParameter = "&whr={0}";
        private const string ForceND2 = "&forceND2=Y";
        

        private readonly IHostSettingsProvider hostSettingsProvider;
        private readonly IOAuthLocker oAuthLocker;
        private readonly IAuthenticationStorageAdapter authenticationStorageAdapter;
        private readonly IExceptionLogger exceptionLogger;
        private readonly IEventStream globalEvents;
        private readonly ILoginSettings loginSettings;
        private readonly IOAuth oAuth;

        public OAuthUtilities(IHostSettingsProvider hostSettingsProvider, ILoginSettings loginSettings, IOAuth oAuth,
                                IAuthenticationStorageAdapter authenticationStorageAdapter, IExceptionLogger exceptionLogger, IEventStream globalEvents, IOAuthLocker oAuthLocker)
        {
            this.hostSettingsProvider = hostSettingsProvider;
            this.loginSettings = loginSettings;
            this.oAuth = oAuth;
            this.authenticationStorageAdapter = authenticationStorageAdapter;
            this.exceptionLogger = exceptionLogger;
            this.globalEvents = globalEvents;
            this.oAuthLocker = oAuthLocker;
        }

        public AuthenticationConfiguration GetAuthenticationConfiguration(string clientId = null)
        {
            HostInfo hostSettings = hostSettingsProvider.GetCurrentSettings();
            string repositoryId = this.loginSettings.LoginRepoID;
            // whr is added only when a repository id is configured. For example, id "R1" gives
            // "&whr=R1" placed right after the redirect URI.
            string whrPart = !string.IsNullOrEmpty(repositoryId) ? string.Format(WhrParameter, repositoryId) : string.Empty;

            // Both URIs share one state value, which is also returned as StateValue, so either
            // flow can be checked against it. Each call creates a new value.
            string stateValue = Guid.NewGuid().ToString();

            // The two URIs differ only in the redirect URI and in forceND2, which only the first
            // one carries. A null clientId falls back to the host's client id.
            var result = new AuthenticationConfiguration
            {
                OAuthUri = new Uri(string.Format(
                    OauthUriFormat,
                    hostSettings.Name,
                    clientId ?? hostSettings.ClientId,
                    ValidRedirectUri,
                    whrPart,
                    stateValue,
                    ForceND2)),
                OAuthUriForDefaultSystemBrowser = new Uri(string.Format(
                    OauthUriFormat,
                    hostSettings.Name,
                    clientId ?? hostSettings.ClientId,
                    ValidRedirectUriForDefaultSystemBrowser,
                    whrPart,
                    stateValue,
                    string.Empty)),
                LogoutUri = new Uri(string.Format(LogoutUri, hostSettings.Name)),
                LoginAbsolutePath = LoginAbsolutePath,
                ValidRedirectUriString = ValidRedirectUri,
                ValidRedirectUriForDefaultSystemBrowserString = ValidRedirectUriForDefaultSystemBrowser,
                StateValue = stateValue
            };

            return result;
        }

        public NdRefreshTokenResponse ObtainAccessToken(Uri redirectUri, string clientId, string clientSecret)
        {
            // Get returns null when there is no code parameter, so such redirects return null
            // before any request is made.
            var code = HttpUtility.ParseQueryString(redirectUri.Query).Get(CodeParameter);
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // The redirect URI is rebuilt from the prefix of the received one, because the token
            // request must repeat the redirect URI of the authorization request. Only the Result
            // part of the operation is returned.
            return this.oAuth.ObtainTokensByCode(
                    code,
                    GetValidRedirectUriFromUri(redirectUri),
                    clientId,
                    clientSecret)
                .Result;
        }

        public NdRefreshTokenResponse ObtainAccessToken(Uri redirectUri)
        {
            HostInfo hostSettings = this.hostSettingsProvider.GetCurrentSettings();
            return this.ObtainAccessToken(redirectUri, hostSettings.ClientId, hostSettings.ClientSecret);
        }

        public NdUserInfo GetUserInfo(Uri redirectUri, string clientId, string clientSecret)
        {
            var code = HttpUtility.ParseQueryString(redirectUri.Query).Get(CodeParameter);
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // No tokens gives null. Otherwise a null user id sends the request to User/info for
            // the token's own user.
            var tokens = this.ObtainAccessToken(redirectUri, clientId, clientSecret);
            return tokens == null ? null : this.oAuth.GetUserInfo(null, tokens.AccessToken).ToResult();
        }

        public NdRefreshTokenResponse ObtainTokenByRefreshToken(string refreshToken, string clientId, string clientSecret)
        {
            NdRefreshTokenResponse result = null;
            if (!string.IsNullOrEmpty(refreshToken))
            {
                result = this.oAuth.ObtainTokensByRefreshToken(refreshToken, clientId, clientSecret).Result;
            }
            return result;
        }

        /// <summary>
        /// Refreshes with the credentials of the ClientContext stored under "3dPartyClientId", or
        /// with the host's credentials when none is stored, and then reads the tokens and expiry
        /// from storage. The refresh outcome is discarded, so after a failure the previously stored
        /// values are returned.
        /// </summary>
        public ActualTokensInfo GetActualTokens()
        {
            var clientContext = (ClientContext)CallContext.GetData("3dPartyClientId");
            var settings = this.hostSettingsProvider.GetCurrentSettings();

            this.ObtainNewAccessToken(settings, clientContext, out _);

            return new ActualTokensInfo
                    {
                        AccessToken = this.authenticationStorageAdapter.GetAccessToken(),
                        RefreshToken = this.authenticationStorageAdapter.GetRefreshToken(),
                        ExpirationDate = this.authenticationStorageAdapter.GetAccessTokenExpirationDate()
                    };
        }

        /// <summary>
        /// Both the token to revoke and the access token must be non-empty, otherwise null is
        /// returned without a request. isRefreshToken chooses the type hint.
        /// </summary>
        public NdRevokeTokenResponse RevokeToken(string accessToken, string tokenToRevoke, bool isRefreshToken, string host)
        {
            if (!string.IsNullOrEmpty(tokenToRevoke) && !string.IsNullOrEmpty(accessToken))
            {
                var response = this.oAuth.RevokeToken(
                    accessToken,
                    tokenToRevoke,
                    isRefreshToken ? TokenTypeHint.RefreshToken : TokenTypeHint.AccessToken,
                    host);

                return response.Result;
            }

            return null;
        }
        
        public NdUserInfo GetUserInfo(string accessToken, string clientId, string clientSecret)
        {
            NdUserInfo result = null;
            if(!string.IsNullOrEmpty(accessToken))
            {
                result = this.oAuth.GetUserInfo(null, accessToken).ToResult();
            }

            return result;
        }

        /// <summary>
        /// clientId is assigned before the try block, so it holds the chosen client even when the
        /// refresh throws.
        /// </summary>
        private OperationResult ObtainNewAccessToken(HostInfo hostSettings, ClientContext clientContext, out string clientId)
        {
            string clientSecret;
            if (clientContext == null)
            {
                clientId = hostSettings.ClientId;
                clientSecret = hostSettings.ClientSecret;
            }
            else
            {
                clientId = clientContext.ClientId;
                clientSecret = clientContext.ClientSecret;
            }

            try
            {
                var refreshToken = this.authenticationStorageAdapter.GetRefreshToken();
                // A lambda cannot capture an out parameter, so the lambda uses this local copy
                // instead.
                var clientIdForFunction = clientId;
                // The refresh and the save run inside the locker with the client id as key. Tokens
                // are saved only on success, so a failed refresh leaves storage unchanged.
                return this.oAuthLocker.ExecuteLocked(
                    clientId,
                    () =>
                    {
                        var result = this.oAuth.ObtainTokensByRefreshToken(refreshToken, clientIdForFunction, clientSecret);
                        if (result.IsSuccessful)
                        {
                            this.authenticationStorageAdapter.SaveTokens(result.Result);
                        }

                        return result;
                    });
            }
            catch (CryptographicException)
            {
                // A CryptographicException is not logged. Instead, a LogoutMessage carrying the
                // client id is pushed onto the global event stream.
                this.globalEvents.Push(
                    new LogoutMessage(null)
                    {
                        ClientId = clientId
                    });
            }
            catch (NdException e)
            {
                this.exceptionLogger.Log(e);
            }
            catch (Exception e)
            {
                this.exceptionLogger.Log(e);
            }

            // Reached only after a caught exception; every such failure, the logout case included,
            // ends as a plain GeneralError.
            return new OperationResult { Status = Contracts.Enums.OperationStatus.GeneralError };
        }

        private string GetValidRedirectUriFromUri(Uri redirectUri)
        {
            return redirectUri.AbsoluteUri.StartsWith(ValidRedirectUri)
                ? ValidRedirectUri
                : ValidRedirectUriForDefaultSystemBrowser;
        }
    }
}
