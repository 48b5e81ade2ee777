using System;

namespace ZentaNor.Login.Contracts.Models
{
    [Serializable]
    public class HostInfo
    {
        public int OrderNumber { get; set; }

        public string Name { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
