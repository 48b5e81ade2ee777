/*
 * Exposes the settings manager's proxy values as typed properties and holds no state of its own.
 * Every get and set goes straight to the manager, so values always reflect its current store.
 */
using System;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses
{
    /// <summary>
    /// The proxy settings, read from and written to the settings manager.
    /// </summary>
    public class ProxySettings : IProxySettings
    {
        private readonly ISettingsManager settingsManager;

        public ProxySettings(ISettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
        }

        public ProxyOptions ProxyOption
        {
            // A missing or unparsable stored value falls back to NoProxy, and parsing ignores
            // case. The setter writes the enum name back, e.g. "NoProxy".
            get => Enum.TryParse(settingsManager.GetProxySettings(), true, out ProxyOptions option) ? option : ProxyOptions.NoProxy;
            set => settingsManager.SetProxySettings(value.ToString());
        }

        public string ProxyHost
        {
            get => settingsManager.GetHTTPProxyHost();
            set => settingsManager.SetHTTPProxyHost(value);
        }

        public int ProxyPort
        {
            get => settingsManager.GetProxyPort();
            set => settingsManager.SetProxyPort(value);
        }
    }
}
