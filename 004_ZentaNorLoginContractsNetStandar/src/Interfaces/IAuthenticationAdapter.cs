/*
 * Client-facing authentication surface: it reads the OAuth configuration, saves tokens obtained
 * through a redirect URI, and reports who is signed in and whether authentication is enabled. It
 * also refreshes or revokes tokens and removes stored tokens. Several members come in pairs, one
 * without and one with an explicit client id and secret, and the two SaveAccessToken overloads
 * differ in returning bool or nothing.
 */
using System;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IAuthenticationAdapter
    {
        AuthenticationConfiguration GetAuthenticationConfiguration();

        AuthenticationConfiguration GetAuthenticationConfiguration(string clientId);

        bool SaveAccessToken(Uri redirectUri);

        void SaveAccessToken(Uri redirectUri, string clientId, string clientSecret);

        string GetAuthenticatedUserName();

        bool IsAuthenticationEnabled();

        void DisableAuthentication();

        bool IsClientAuthenticated();

        UserInfo GetAuthenticatedUserInfo();

        string GetAccessToken(string clientId, string clientSecret);

        string GetRefreshToken();

        DateTime GetAccessTokenExpirationDate();

        NdUserInfo GetUserInfo(Uri redirectUri, string clientId, string clientSecret);

        void RemoveAccessTokens();

        bool TryObtainTokenByRefreshToken(string clientId, string clientSecret);

        bool Authenticate(Uri redirectUri);

        bool TryRevokeAccessAndRefreshToken(string clientId, string clientSecret, string host);
    }
}
