/*
 * Resolves the active host's entry from the hosts list and exposes proxy settings, both set up
 * once in the constructor. The host collection is read a single time, so changes to its source are
 * not seen unless HostSettings is replaced. GetCurrentSettings looks up the settings manager's
 * active host name in that list, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.ServerHost.Login.Interfaces;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses
{
    /// <inheritdoc cref="IHostSettingsProvider" />
    public class HostSettingsProvider : IHostSettingsProvider
    {
        private readonly ISettingsManager settingsManager;

        public HostSettingsProvider(ISettingsManager settingsManager, IHostInfoCollectionProvider hostInfoCollectionProvider)
        {
            this.settingsManager = settingsManager;
            // Loaded once here; every later GetCurrentSettings call searches this in-memory list.
            HostSettings = hostInfoCollectionProvider.CurrentHostInfoCollection();
            ProxySettings = new ProxySettings(settingsManager);
        }

        public IList<HostInfo> HostSettings { get; set; }

        public IProxySettings ProxySettings { get; set; }

        /// <summary>
        /// The host named by the settings' active host.
        /// </summary>
        public HostInfo GetCurrentSettings()
        {
            string activeHost = settingsManager.GetActiveHost();
            // Throws instead of returning null, so callers such as DocumentManager can use the
            // result directly. If two entries differ only in case, the first in list order wins.
            return HostSettings.FirstOrDefault(host => string.Equals(host.Name, activeHost, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException($"The active host {activeHost} is not in the hosts list.");
        }
    }
}
