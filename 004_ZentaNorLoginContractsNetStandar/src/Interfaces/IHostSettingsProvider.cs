/*
 * Holds the host list and proxy settings, and returns the current host or a host looked up by
 * name.
 */
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IHostSettingsProvider
    {
        HostInfo GetCurrentSettings();

        HostInfoCollection HostSettings { get; set; }

        IProxySettings ProxySettings { get; set; }

	    HostInfo GetNdOfficeSettingsByName(string name);
    }
}
