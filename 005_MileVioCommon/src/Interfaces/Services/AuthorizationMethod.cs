namespace ZentaNor.MileVio.Common.Enums;

/// <summary>
/// Provides options for web authorization.
/// </summary>
public enum AuthorizationMethod
{
    /// <summary>
    /// Launches login via the general browser.
    /// </summary>
    DefaultBrowser,

    /// <summary>
    /// Launches login using a built-in browser control.
    /// </summary>
    BuiltInBrowser
}
