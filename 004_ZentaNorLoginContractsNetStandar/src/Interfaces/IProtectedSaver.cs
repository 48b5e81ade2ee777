using System;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Interfaces
{
    /// <summary>
    /// Saves and retrieves protected data
    /// </summary>
    public interface IProtectedSaver
    {
        /// <summary>
        /// Retrieves the saved access token if any, null otherwise
        /// </summary>
        string GetAccessToken();

        /// <summary>
        /// DateTime is a value type, so unlike the token getters this cannot return null.
        /// </summary>
        DateTime GetAccessTokenExpirationDate();

        /// <summary>
        /// Retrieves the saved refresh token if any, null otherwise
        /// </summary>
        string GetRefreshToken();

        /// <summary>
        /// Tokens are saved as one response object, while user info is saved and reset separately.
        /// </summary>
        void SaveTokens(NdRefreshTokenResponse accessTokens);

        void SaveUserInfo(NdUserInfo userInfo);

        NdUserInfo GetUserInfo();

        void ResetCurrentUserInfo();
    }
}
