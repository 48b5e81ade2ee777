using System;
using ZentaNor.Login.Contracts.Helpers;

namespace ZentaNor.Login.Contracts.Models
{
    [Serializable]
    public class HostInfo
    {
        public int OrderNumber { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Used for OAuth unless a client context supplies other credentials.
        /// </summary>
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// The API address of the host (https://api.{Name}), without the trailing slash.
        /// </summary>
        public string GetApiUrl() => NdApiUrlFormatHelper.GetApiUrlForHost(Name).TrimEnd('/');
    }
}
