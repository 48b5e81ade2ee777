/*
 * Stored proxy choice: mode, host and port, with reload and save.
 */
using ZentaNor.Login.Contracts.Enums;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IProxySettings
    {
        ProxyOptions ProxyOption { get; set; }

        string ProxyHost { get; set; }

        int ProxyPort { get; set; }

        void Reload();

        void Save();
    }
}
