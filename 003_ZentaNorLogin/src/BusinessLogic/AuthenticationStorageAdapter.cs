/*
 * Passes token reads and writes straight to the protected saver; only RetrieveRefreshToken adds
 * behaviour of its own.
 */
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;
using System;
using System.Security.Cryptography;

namespace ZentaNor.Login.BusinessLogic
{
    public class AuthenticationStorageAdapter: IAuthenticationStorageAdapter
    {
        private readonly IProtectedSaver saver;

        public AuthenticationStorageAdapter(IProtectedSaver saver)
        {
            this.saver = saver;
        }

        public string GetAccessToken() => saver.GetAccessToken();

        public DateTime GetAccessTokenExpirationDate() => saver.GetAccessTokenExpirationDate();

        public string GetRefreshToken() => saver.GetRefreshToken();

        public void SaveTokens(NdRefreshTokenResponse accessTokens) => saver.SaveTokens(accessTokens);

        /// <summary>
        /// Clearing is expressed as saving null tokens, the same call other classes make directly.
        /// </summary>
        public void ClearAccessTokensData() => saver.SaveTokens(null);

        public void ResetCurrentUserInfo() => saver.ResetCurrentUserInfo();

        /// <summary>
        /// Unlike GetRefreshToken, a CryptographicException from the saver becomes null, so callers
        /// testing for a usable refresh token treat an unreadable one as absent.
        /// </summary>
        public string RetrieveRefreshToken()
        {
            try
            {
                return saver.GetRefreshToken();
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
