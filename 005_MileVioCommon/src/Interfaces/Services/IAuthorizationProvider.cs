namespace ZentaNor.MileVio.Common;

/// <summary>
/// Provides mechanism for interactive authenticating and signing in
/// </summary>
public interface IAuthorizationProvider
{
    /// <summary>
    /// Opens login form
    /// </summary>
    /// <param name="allowLoginFormSuspending">Allow login form suspending</param>
    Task<bool> LoginToZentaNorAsync(bool allowLoginFormSuspending);

    /// <summary>
    /// Logout and revokes tokens
    /// </summary>
    Task LogoutFromZentaNorAsync();
}
