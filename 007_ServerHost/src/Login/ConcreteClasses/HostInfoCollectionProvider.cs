using System.IO;
using System.Text.Json;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.ServerHost.Login.Interfaces;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses
{
    /// <summary>
    /// Reads the hosts from ./Contents/Resources/hosts.json: a JSON array of host infos (OrderNumber, Name, ClientId, ClientSecret).
    /// </summary>
    public class HostInfoCollectionProvider : IHostInfoCollectionProvider
    {
        /// <summary>
        /// A relative path, resolved against the current working directory rather than the program
        /// folder, so the working directory must be the bundle root.
        /// </summary>
        private const string HostsPath = "./Contents/Resources/hosts.json";

        public HostInfoCollection CurrentHostInfoCollection()
        {
            // Read on every call. A missing file or invalid JSON throws to the caller.
            return JsonSerializer.Deserialize<HostInfoCollection>(File.ReadAllText(HostsPath));
        }

        /// <summary>
        /// Returns the data unchanged, including null or an empty string.
        /// </summary>
        public string ApplyBackgroundColor(string base64EncodedData)
        {
            return base64EncodedData;
        }
    }
}
