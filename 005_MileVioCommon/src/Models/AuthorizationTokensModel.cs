namespace ZentaNor.MileVio.Common.Models;

/// <summary>
/// OAuth session tokens
/// </summary>
public class AuthorizationTokensModel
{
    /// <summary>
    /// Gets or sets access token
    /// </summary>
    public string AccessToken { get; set; }

    /// <summary>
    /// Gets or sets refresh token
    /// </summary>
    public string RefreshToken { get; set; }

    /// <summary>
    /// Gets or sets token type
    /// </summary>
    public string TokenType { get; set; }

    /// <summary>
    /// Gets or sets access token lifetime in seconds
    /// </summary>
    public int ExpiresIn { get; set; }
}
