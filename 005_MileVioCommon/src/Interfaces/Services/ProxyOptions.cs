namespace ZentaNor.MileVio.Common.Enums;

/// <summary>
/// Contains proxy address determination options.
/// </summary>
public enum ProxyOptions
{
    /// <summary>
    /// Same numbers as the login contract's ProxyOptions (0, 1, 2), but with different aliases.
    /// </summary>
    NoProxy,
    Automatic,
    Manual,
    None = NoProxy,
    Auto = Automatic,
    Http = Manual
}
