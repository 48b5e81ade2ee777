using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common.Models;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Abstraction layer for reading and saving the authorization user data
/// </summary>
public interface IAuthorizationDataStorage
{
    /// <summary>
    /// Gets access token
    /// </summary>
    /// <returns>Access token</returns>
    string GetAccessToken();

    /// <summary>
    /// Gets refresh token
    /// </summary>
    /// <returns>Refresh token</returns>
    string GetRefreshToken();

    /// <summary>
    /// Saves all tokens
    /// </summary>
    /// <param name="accessTokens"><see cref="AuthorizationTokensModel"/></param>
    void SaveTokens(AuthorizationTokensModel accessTokens);

    /// <summary>
    /// Saves all user info
    /// </summary>
    /// <param name="userInfo"><see cref="UserInfo"/></param>
    void SaveUserInfo(UserInfo userInfo);

    /// <summary>
    /// Gets user info
    /// </summary>
    /// <returns><see cref="UserInfo"/></returns>
    UserInfo GetUserInfo();

    /// <summary>
    /// Reset tokens
    /// </summary>
    void ResetCurrentUserInfo();
}
