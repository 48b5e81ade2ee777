/*
 * Stores the current access and refresh tokens with their expiry, and can save a token response,
 * clear token data and reset user info.
 */
using System;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IAuthenticationStorageAdapter
    {
        DateTime GetAccessTokenExpirationDate();

        string GetAccessToken();

        string GetRefreshToken();

        string RetrieveRefreshToken();
        
        void SaveTokens(NdRefreshTokenResponse accessTokens);

        void ClearAccessTokensData();

        void ResetCurrentUserInfo();
    }
}
