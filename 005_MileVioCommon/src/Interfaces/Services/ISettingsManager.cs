/*
 * Declares the store of application preferences as getter and setter pairs, so callers read and
 * write each value through one contract without knowing where it is kept. Proxy data is split
 * three ways: the option as a string, the host, and the port. The host and the port each also have
 * a call that removes them from the defaults.
 */
using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.Common;

public interface ISettingsManager
{
    Dictionary<string, string> GetAvailableHosts();

    string GetActiveHost();
    void SetActiveHost(string host);

    string GetActiveHostShortName();
    void SetActiveHostShortName(string hostShortName);

    bool GetSupportLogging();
    void SetSupportLogging(bool supportLogging); 

    string GetProxySettings();
    void SetProxySettings(string proxySettings);

    string GetHTTPProxyHost();
    void SetHTTPProxyHost(string httpProxy);
    void RemoveHTTPProxyHostFromDefaults();

    int GetProxyPort();
    void SetProxyPort(int port);
    void RemoveProxyPortFromDefaults();

    string GetLanguage();
    void SetLanguage(string language);

    bool GetOpenBrowserAutomatically();
    void SetOpenBrowserAutomatically(bool openBrowserAutomatically);

    /// <summary>
    /// Only a getter exists here, so the authorization method cannot be changed through this
    /// contract.
    /// </summary>
    AuthorizationMethod GetAuthorizationMethod();

    string GetLoginRepoId();
    void SetLoginRepoId(string loginRepoId);

    bool GetEchoing();
    int GetEchoDays();

    int GetBackupEchoDays();

    string GetFileStorageLocation();

    void SetContentServerSupported(bool isContentServerSupported);

    bool GetContentServerSupported();

    int GetMaxRequestTimeoutSeconds();

    void SetMaxRequestTimeoutSeconds(int maxRequestTimeoutSeconds);

    bool GetMileVioHasBeenLaunched();

    void SetMileVioHasBeenLaunched(bool mileVioHasBeenLaunchedValue);
}
