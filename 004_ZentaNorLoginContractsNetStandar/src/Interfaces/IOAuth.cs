/*
 * OAuth calls wrapped in OperationResult. They exchange an authorization code or a refresh token,
 * plus app id and secret, for tokens; revoke a token using a type hint and an optional host; and
 * read user info by id.
 */
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IOAuth
    {
        OperationResult<NdRefreshTokenResponse> ObtainTokensByCode(string code, string redirectUrl, string ndAppId, string ndAppSecret);

        OperationResult<NdRefreshTokenResponse> ObtainTokensByRefreshToken(string refreshToken, string ndAppId, string ndAppSecret);

        OperationResult<NdRevokeTokenResponse> RevokeToken(string accessToken, string token, TokenTypeHint hint, string host = null);
		
        OperationResult<NdUserInfo> GetUserInfo(string userId, string accessToken);
    }
}
