using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Abstraction for proxy settings using on the HTTP connection
/// </summary>
public interface IProxySettings
{
    /// <summary>
    /// Gets or sets <see cref="ProxyOptions"/>
    /// </summary>
    ProxyOptions ProxyOption { get; set; }

    /// <summary>
    /// HTTP proxy host
    /// </summary>
    string ProxyHost { get; set; }

    /// <summary>
    /// HTTP proxy port
    /// </summary>
    int ProxyPort { get; set; }
}
