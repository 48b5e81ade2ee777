using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Abstraction for general application setting services
/// </summary>
public interface IHostSettingsProvider
{
    /// <summary>
    /// Gets or sets collection of host settings
    /// </summary>
    IList<HostInfo> HostSettings { get; set; }

    /// <summary>
    /// Gets or sets proxy settings
    /// </summary>
    IProxySettings ProxySettings { get; set; }

    /// <summary>
    /// Gets current host settings by value from <see cref="ISettingsManager"/>
    /// </summary>
    HostInfo GetCurrentSettings();
}
