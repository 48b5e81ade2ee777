using System.Diagnostics.CodeAnalysis;
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// <para>Implements a <see href="https://oauth.net/2/">OAuth 2.0</see> protocol</para>
/// </summary>
public interface IOAuthService
{
    /// <summary>
    /// Revokes session tokens by logging out.
    /// </summary>
    /// <param name="hostInfo">Target host</param>
    /// <returns>
    /// logout status
    /// </returns>
    Task<bool> RevokeSessionTokensAsync([NotNull] HostInfo hostInfo);

    /// <summary>
    /// Removes all authorization information, except permanent tokens.
    /// </summary>
    void InvalidateSessionToken(string token);

    /// <summary>
    /// Obtains session tokens.
    /// </summary>
    /// <param name="hostInfo">Target host.</param>
    /// <returns>Access token.</returns>
    Task<string> GetAccessTokenAsync(HostInfo hostInfo);

    /// <summary>
    /// Obtains new access token by refresh token.
    /// </summary>
    /// <param name="hostInfo">Target host.</param>
    /// <returns><see langword="true"/> if succeed.</returns>
    Task<bool> RefreshSessionTokensAsync(HostInfo hostInfo);

    /// <summary>
    /// Obtains session tokens by authorization code.
    /// </summary>
    /// <param name="code">Auth code string that can be obtained by login attempt</param>
    /// <param name="hostInfo">Target host.</param>
    /// <param name="redirectUrl">Redirect url.</param>
    /// <param name="cancellationToken">Obtaining cancel token.</param>
    /// <returns><see langword="true"/> if succeed.</returns>
    Task<bool> ObtainTokensByCodeAsync([NotNull] string code,
        [NotNull] HostInfo hostInfo,
        [NotNull] string redirectUrl,
        CancellationToken cancellationToken);
}
