/*
 * Token helper surface: it returns the OAuth configuration, tokens from a redirect URI, user info
 * via redirect URI or access token, refresh and revoke results, and the current token set. Unlike
 * IOAuth, these members return plain objects rather than OperationResult. Revocation takes a
 * refresh-token flag instead of a TokenTypeHint.
 */
using System;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Interfaces
{
    /// <summary>
    /// Should not contain additional logic
    /// </summary>
    public interface IOAuthUtilities
    {
        AuthenticationConfiguration GetAuthenticationConfiguration(string clientId = null);

        NdRefreshTokenResponse ObtainAccessToken(Uri redirectUri);

        NdRefreshTokenResponse ObtainAccessToken(Uri redirectUri, string clientId, string clientSecret);

        NdUserInfo GetUserInfo(Uri redirectUri, string clientId, string clientSecret);

        NdUserInfo GetUserInfo(string accessToken, string clientId, string clientSecret);

        NdRefreshTokenResponse ObtainTokenByRefreshToken(string refreshToken, string clientId, string clientSecret);

        NdRevokeTokenResponse RevokeToken(string accessToken, string tokenToRevoke, bool isRefreshTokenRevoked, string host);

        ActualTokensInfo GetActualTokens();
    }
}
