/*
 * Stores the client's settings in MAUI Preferences under fixed keys and reads each one with a
 * default for when it has never been saved. Nothing is cached: every getter and setter goes
 * straight to Preferences, so the next read sees a value written here. The host table, the file
 * storage folder and several defaults live only in code. Some keys, such as echoing and the
 * authorization method, are only read here.
 */
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZentaNor.MileVio.Client.Common
{
    public class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// These strings name the stored entries; renaming one leaves saved values behind, and
        /// reads then fall back to the defaults.
        /// </summary>
        private const string ActiveHostKey = "activeHost";
        private const string ActiveHostShortNameKey = "activeHostShortName";
        private const string ProxyOptionKey = "proxySettings";
        private const string ProxyPortKey = "portSettings";
        private const string HttpProxySettingKey = "HTTTPProxySettings";
        private const string SupportLoggingKey = "supportLogging";
        private const string AuthorizationMethodKey = "authorizationMethod";
        private const string OpenBrowserAutomaticallyKey = "openBrowserAutomatically";
        private const string LanguageKey = "language";
        private const string LoginRepoIdKey = "LoginRepoID";
        private const string EchoingKey = "echoing";
        private const string EchoDaysKey = "echoDays";
        private const string BackupEchoDaysKey = "backupEchoDays";
        private const string ContentServerSupported = "contentserverSupported";
        private const string MaxRequestTimeoutSeconds = "maxRequestTimeoutSeconds";
        private const string MileVioHasBeenLaunchedKey = "mileVioHasBeenLaunched";

        /// <summary>
        /// Maps each selectable host to its short name; the active-host defaults below form one of
        /// these pairs.
        /// </summary>
        private readonly Dictionary<string, string> availableHosts = new Dictionary<string, string>
        {
            {"vault.docvault.example", "US" },
            {"eu.docvault.example", "UK" },
            {"au.docvault.example", "AU" },
            {"de.docvault.example", "DE" },
            {"gov.docvault.example", "US-GOV" },
            {"can.docvault.example", "CAN" },
            {"ducot.docvault.example", "DUCOT" },
            {"preview.docvault.example", "PREVIEW" },
        };

        private const string ActiveHostDefaultValue = "vault.docvault.example";
        private const string ActiveHostShortNameDefaultValue = "US";
        private const bool SupportLoggingDefaultValue = false;
        private const ProxyOptions ProxyOptionsDefaultValue = ProxyOptions.NoProxy;
        private const string LanguageDefaultValue = "EN";
        private const bool OpenBrowserAutomaticallyDefaultValue = false;
        private const AuthorizationMethod AuthorizationMethodDefaultValue = AuthorizationMethod.DefaultBrowser;
        private const bool EchoingDefaultValue = true;
        private const int EchoDaysDefaultValue = 7;

        public Dictionary<string, string> GetAvailableHosts()
        {
            // Returns the field itself, so a caller that changes the dictionary changes it for
            // every later caller.
            return availableHosts;
        }

        public string GetActiveHost()
        {
            return Preferences.Get(ActiveHostKey, ActiveHostDefaultValue);
        }

        /// <summary>
        /// Host and short name are stored separately and not checked against the table, so keeping
        /// them paired is up to the caller.
        /// </summary>
        public void SetActiveHost(string host)
        {
            Preferences.Set(ActiveHostKey, host);
        }

        public string GetActiveHostShortName()
        {
            return Preferences.Get(ActiveHostShortNameKey, ActiveHostShortNameDefaultValue);
        }

        public void SetActiveHostShortName(string hostShortName)
        {
            Preferences.Set(ActiveHostShortNameKey, hostShortName);
        }

        public bool GetSupportLogging()
        {
            return Preferences.Get(SupportLoggingKey, SupportLoggingDefaultValue);
        }

        public void SetSupportLogging(bool supportLogging)
        {
            Preferences.Set(SupportLoggingKey, supportLogging);
        }

        public string GetProxySettings()
        {
            // The proxy option is kept as text; when nothing is saved the result is "NoProxy".
            return Preferences.Get(ProxyOptionKey, ProxyOptionsDefaultValue.ToString());
        }

        public void SetProxySettings(string proxySettings)
        {
            Preferences.Set(ProxyOptionKey, proxySettings);
        }

        public string GetHTTPProxyHost()
        {
            return Preferences.Get(HttpProxySettingKey, string.Empty);
        }

        public void SetHTTPProxyHost(string httpProxy)
        {
            Preferences.Set(HttpProxySettingKey, httpProxy);
        }

        public void RemoveHTTPProxyHostFromDefaults()
        {
            // Removing the key makes the next GetHTTPProxyHost return an empty string, as if it
            // had never been set.
            Preferences.Remove(HttpProxySettingKey);
        }

        public int GetProxyPort()
        {
            // 0 means no port has been saved; ProxyPortValidationRule also accepts 0.
            return Preferences.Get(ProxyPortKey, 0);
        }

        public void SetProxyPort(int port)
        {
            Preferences.Set(ProxyPortKey, port);
        }

        public void RemoveProxyPortFromDefaults()
        {
            Preferences.Remove(ProxyPortKey);
        }

        public string GetLanguage()
        {
            return Preferences.Get(LanguageKey, LanguageDefaultValue);
        }

        public void SetLanguage(string language)
        {
            Preferences.Set(LanguageKey, language);
        }

        public bool GetOpenBrowserAutomatically()
        {
            return Preferences.Get(OpenBrowserAutomaticallyKey, OpenBrowserAutomaticallyDefaultValue);
        }

        public void SetOpenBrowserAutomatically(bool openBrowserAutomatically)
        {
            Preferences.Set(OpenBrowserAutomaticallyKey, openBrowserAutomatically);
        }

        public AuthorizationMethod GetAuthorizationMethod()
        {
            // Stored as text and parsed ignoring case, so "defaultbrowser" works; missing, empty
            // or unrecognized text yields DefaultBrowser. This class has no setter for this key.
            var authMethodString = Preferences.Get(AuthorizationMethodKey, string.Empty);
            if (!Enum.TryParse(authMethodString, true, out AuthorizationMethod result))
            {
                return AuthorizationMethodDefaultValue;
            }

            return result;
        }

        public string GetLoginRepoId()
        {
            // Empty by default, and LoginFormManager then leaves the whr parameter out of the
            // login URL.
            return Preferences.Get(LoginRepoIdKey, string.Empty);
        }

        public void SetLoginRepoId(string loginRepoId)
        {
            Preferences.Set(LoginRepoIdKey, loginRepoId);
        }

        /// <summary>
        /// The echo settings default to on, 7 days and 0 backup days, and this class has no setters
        /// for them.
        /// </summary>
        public bool GetEchoing()
        {
            return Preferences.Get(EchoingKey, EchoingDefaultValue);
        }

        public int GetEchoDays()
        {
            return Preferences.Get(EchoDaysKey, EchoDaysDefaultValue);
        }

        public int GetBackupEchoDays()
        {
            return Preferences.Get(BackupEchoDaysKey, 0);
        }

        public string GetFileStorageLocation()
        {
            // Derived from the user profile rather than stored: a profile folder P gives
            // P/Library/mileVio.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "mileVio");
        }

        public void SetContentServerSupported(bool isContentServerSupported)
        {
            Preferences.Set(ContentServerSupported, isContentServerSupported);
        }

        public bool GetContentServerSupported()
        {
            return Preferences.Get(ContentServerSupported, false);
        }

        public int GetMaxRequestTimeoutSeconds()
        {
            // 120 seconds when never set.
            return Preferences.Get(MaxRequestTimeoutSeconds, 120);
        }

        public void SetMaxRequestTimeoutSeconds(int maxRequestTimeoutSeconds)
        {
            Preferences.Set(MaxRequestTimeoutSeconds, maxRequestTimeoutSeconds);
        }

        public bool GetMileVioHasBeenLaunched()
        {
            // Reads false until true has been stored.
            return Preferences.Get(MileVioHasBeenLaunchedKey, false);
        }

        public void SetMileVioHasBeenLaunched(bool mileVioHasBeenLaunchedValue)
        {
            Preferences.Set(MileVioHasBeenLaunchedKey, mileVioHasBeenLaunchedValue);
        }
    }
}
