/*
 * Coordinates OAuth sign-in for the login client: it exchanges a redirect URI for tokens,
 * refreshes an expired access token with the stored refresh token, and revokes both tokens on
 * logout. Token exchange, refresh and revocation each run through the OAuth locker keyed by client
 * id. Tokens are persisted through the storage adapter, and saving null is how this class clears
 * them. User identity comes from the user adapter, and a refreshed token is stored only when its
 * user matches the current user.
 */
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Infrastructure.Extensions;
using System;

namespace ZentaNor.Login.BusinessLogic
{
    public class AuthenticationAdapter: IAuthenticationAdapter
    {
        private readonly IOAuthUtilities utilities;
        private readonly IOAuthLocker oAuthLocker;
        private readonly IAuthenticationStorageAdapter authenticationStorageAdapter;
        private readonly IUserAdapter userAdapter;
        private readonly IExceptionLogger exceptionlogger;
        private readonly IClientData clientData;
        private readonly IHostSettingsProvider hostSettingsProvider;

        public AuthenticationAdapter(IOAuthUtilities utilities, IAuthenticationStorageAdapter authenticationStorageAdapter, IUserAdapter userAdapter, IExceptionLogger exceptionLogger, IClientData clientData, IOAuthLocker oAuthLocker, IHostSettingsProvider hostSettingsProvider)
        {
            this.hostSettingsProvider = hostSettingsProvider;
            this.utilities = utilities;
            this.authenticationStorageAdapter = authenticationStorageAdapter;
            this.userAdapter = userAdapter;
            exceptionlogger = exceptionLogger;
            this.clientData = clientData;
            this.oAuthLocker = oAuthLocker;
        }

        public AuthenticationConfiguration GetAuthenticationConfiguration()
        {
            return utilities.GetAuthenticationConfiguration();
        }

        public AuthenticationConfiguration GetAuthenticationConfiguration(string clientId)
        {
            return utilities.GetAuthenticationConfiguration(clientId);
        }
        
        /// <summary>
        /// The lock key is the client id resolved by clientData, which may come from a call-context
        /// client rather than the host settings. The response is saved even when null, and the
        /// result reports whether the exchange produced a response.
        /// </summary>
        public virtual bool SaveAccessToken(Uri redirectUri)
        {
            string clientId = clientData.GetClientId();
            return oAuthLocker.ExecuteLocked(clientId, () =>
               {
                   NdRefreshTokenResponse accessTokenResponse = utilities.ObtainAccessToken(redirectUri);
                   authenticationStorageAdapter.SaveTokens(accessTokenResponse);
                   return accessTokenResponse != null;
               });
        }

        /// <summary>
        /// Same exchange for an explicitly given client. Nothing is returned, so a null response is
        /// only visible as a null value handed to storage.
        /// </summary>
        public virtual void SaveAccessToken(Uri redirectUri, string clientId, string clientSecret)
        {
            oAuthLocker.ExecuteLocked(clientId, () =>
                {
                    NdRefreshTokenResponse accessTokenResponse = utilities.ObtainAccessToken(redirectUri, clientId, clientSecret);
                    authenticationStorageAdapter.SaveTokens(accessTokenResponse);
                });
        }

        public virtual string GetAuthenticatedUserName()
        {
            // The NullCheck guard yields its default instead of DisplayName when no current user
            // info is available.
            UserInfo currentUserInfo = userAdapter.GetCurrentUserInfo().ToResult();
            return currentUserInfo.NullCheck(info => currentUserInfo.DisplayName);
        }

        public virtual bool IsAuthenticationEnabled()
        {
            return true;
        }

        public virtual void DisableAuthentication()
        {
        }

        /// <summary>
        /// Only checks that a non-empty access token is stored, so an expired token still counts as
        /// authenticated.
        /// </summary>
        public bool IsClientAuthenticated()
        {
            return !string.IsNullOrEmpty(authenticationStorageAdapter.GetAccessToken());
        }

        public UserInfo GetAuthenticatedUserInfo()
        {
            return userAdapter.GetCurrentUserInfo().ToResult();
        }

        public string GetAccessToken(string clientId, string clientSecret)
        {
            // Refreshes only when the stored expiry is earlier than local time and a readable
            // refresh token exists. For example, with an expiry in the past, a refresh token
            // present and a failed refresh, the tokens are removed before the read below. With no
            // refresh token, the expired access token is returned unchanged.
            if (authenticationStorageAdapter.GetAccessTokenExpirationDate() < DateTime.Now
                && !string.IsNullOrWhiteSpace(authenticationStorageAdapter.RetrieveRefreshToken())
                && !TryObtainTokenByRefreshToken(clientId, clientSecret))
            {
                RemoveAccessTokens();
            }
            return authenticationStorageAdapter.GetAccessToken();
        }

        public string GetRefreshToken()
        {
            return authenticationStorageAdapter.RetrieveRefreshToken();
        }

        public DateTime GetAccessTokenExpirationDate()
        {
            return authenticationStorageAdapter.GetAccessTokenExpirationDate();
        }

        public NdUserInfo GetUserInfo(Uri redirectUri, string clientId, string clientSecret)
        {
            return utilities.GetUserInfo(redirectUri, clientId, clientSecret);
        }

        public void RemoveAccessTokens()
        {
            // Saving null is the clearing operation used throughout this class.
            authenticationStorageAdapter.SaveTokens(null);
        }

        public bool TryObtainTokenByRefreshToken(string clientId, string clientSecret)
        {
            return oAuthLocker.ExecuteLocked(clientId, () =>
            {
                try
                {
                    // Read inside the try because the store can throw CryptographicException,
                    // which becomes a false result instead of an exception.
                    string savedRefreshToken = authenticationStorageAdapter.GetRefreshToken();
                    NdRefreshTokenResponse refreshTokenResponse =
                        utilities.ObtainTokenByRefreshToken(savedRefreshToken, clientId, clientSecret);
                    if (refreshTokenResponse != null)
                    {
                        // The new access token is accepted only if its user info has an Id equal
                        // to the current user id. A missing user id or missing info yields false
                        // and nothing is stored, so a refresh cannot switch the signed-in user.
                        string ndOfficeUserId = userAdapter.GetCurrentUserId().ToResult();
                        if (utilities.GetUserInfo(refreshTokenResponse.AccessToken, clientId, clientSecret)
                            .NullCheck(info => ndOfficeUserId.NullCheck(id => id.Equals(info.Id), false), false))
                        {
                            authenticationStorageAdapter.SaveTokens(refreshTokenResponse);
                            return true;
                        }
                    }

                    return false;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return false;
                }
            });

        }

        private Tuple<string, string> GetAccessAndRefreshTokens(string clientId)
        {
            // Item1 is the refresh token and Item2 the access token.
            string refreshToken = authenticationStorageAdapter.GetRefreshToken();
            string accessToken = authenticationStorageAdapter.GetAccessToken();
            return Tuple.Create(refreshToken, accessToken);
        }

        public bool TryRevokeAccessAndRefreshToken(string clientId, string clientSecret, string host)
        {
            return oAuthLocker.ExecuteLocked(clientId, () =>
            {
                try
                {
                    var tokens = GetAccessAndRefreshTokens(clientId);
                    // The refresh token is revoked first, then the access token.
                    NdRevokeTokenResponse refreshTokenRevokeResponse = this.utilities.RevokeToken(tokens.Item2, tokens.Item1, isRefreshTokenRevoked: true, host);
                    NdRevokeTokenResponse accessTokenRevokeResponse = this.utilities.RevokeToken(tokens.Item2, tokens.Item2, isRefreshTokenRevoked: false, host);
                    // A null response does not count as failure; only a response whose Revoked is
                    // false returns early, leaving the tokens stored.
                    if ((refreshTokenRevokeResponse != null && !refreshTokenRevokeResponse.Revoked) || accessTokenRevokeResponse?.Revoked == false)
                    {
                        return false;
                    }
                    // Reached only when neither revocation reported failure.
                    this.authenticationStorageAdapter.SaveTokens(null);
                    return true;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Unreadable stored tokens give false; other exceptions propagate to the
                    // caller.
                    return false;
                }
            });
        }

        public bool Authenticate(Uri redirectUri)
        {
            try
            {
                // On success, user info is loaded with the host settings' client id and secret and
                // saved as the current user data. Any exception is logged, stored tokens are
                // cleared and false is returned, so a failed sign-in leaves no tokens behind.
                if (SaveAccessToken(redirectUri))
                {
                    HostInfo currentSettings = hostSettingsProvider.GetCurrentSettings();
                    NdUserInfo userInfo = utilities.GetUserInfo(redirectUri, currentSettings.ClientId, currentSettings.ClientSecret);
                    userAdapter.SaveCurrentUserData(userInfo);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                exceptionlogger.Log(ex);
                authenticationStorageAdapter.SaveTokens(null);
                return false;
            }
        }

        private void OnLogout(object sender, OnLogoutEventArgs e)
            => TryRevokeAccessAndRefreshToken(e.ClientId, e.ClientSecret, e.Host);
    }
}
