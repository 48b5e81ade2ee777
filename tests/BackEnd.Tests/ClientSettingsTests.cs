/*
 * Checks the proxy host and port rules, both alone and through ValidatableObject. Also checks that
 * SettingsManager values round-trip through Preferences and fall back to defaults, and how the
 * server settings and suspend-login view models close.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using Xunit;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Common.Enums;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class ClientSettingsTests
    {
        /// <summary>
        /// These expected messages are matched word for word against ValidationError.
        /// </summary>
        private const string HostMessage = "The proxy host is not valid.";
        private const string PortMessage = "The proxy port must be a number from 0 to 65535.";

        [Fact]
        public void TheProxyRulesValidateHostAndPortAndTheObjectShowsTheirMessagesFromTheClientTexts()
        {
            var host = new ProxyHostValidationRule();
            // Four 63-character labels joined by three dots make 255 characters, which is
            // accepted. The 64-character label and the 256-character name at the next assert are
            // rejected.
            string longest = string.Join(".", new string('a', 63), new string('b', 63), new string('c', 63), new string('d', 63));
            Assert.All(new[] { "proxy", "proxy.example.com", "10.0.0.1", longest }, value => Assert.True(host.Validate(value)));
            // The rule rejects null, blank input, an inner space and a leading hyphen.
            Assert.All(new[] { null, " ", "proxy host", "-proxy.example.com", new string('a', 64) + ".b", longest + "e" }, value => Assert.False(host.Validate(value)));
            var port = new ProxyPortValidationRule();
            // Both ends of 0..65535 are valid, and one past either end is not.
            Assert.True(port.Validate(0) && port.Validate(65535));
            Assert.False(port.Validate(-1) || port.Validate(65536));

            var proxyHost = new ValidatableObject<string>();
            proxyHost.RegisterValidationRule(host);
            // Assigning Value runs the rules at once, with no explicit Validate call.
            proxyHost.Value = "proxy host";
            Assert.False(proxyHost.IsValid);
            Assert.Equal(HostMessage, proxyHost.ValidationError);
            // Clearing resets IsValid to true and the error to empty while the bad value remains.
            proxyHost.ClearValidationResult();
            Assert.True(proxyHost.IsValid);
            Assert.Empty(proxyHost.ValidationError);
            // With validation disabled, Validate reports true for the same invalid value.
            proxyHost.IsValidationEnabled = false;
            Assert.True(proxyHost.Validate());

            var proxyPort = new ValidatableObject<int>();
            proxyPort.RegisterValidationRule(port);
            proxyPort.Value = 70000;
            Assert.Equal(PortMessage, proxyPort.ValidationError);
            // A valid value clears the earlier port message.
            proxyPort.Value = 8080;
            Assert.True(proxyPort.IsValid);
            Assert.Empty(proxyPort.ValidationError);
        }

        [Fact]
        public void EverySettingSetByOneSettingsManagerIsReadByANewOneAndUnsetOnesGiveTheDefaults()
        {
            // The active host and the launched flag are read before any change so the finally
            // block can restore them.
            var settings = new SettingsManager();
            (string activeHost, bool launched) = (settings.GetActiveHost(), settings.GetMileVioHasBeenLaunched());
            // These are the defaults expected when no preference is set.
            Assert.Equal(("US", false, "NoProxy", string.Empty, 0, "EN"), (settings.GetActiveHostShortName(), settings.GetSupportLogging(), settings.GetProxySettings(), settings.GetHTTPProxyHost(), settings.GetProxyPort(), settings.GetLanguage()));
            Assert.Equal((false, AuthorizationMethod.DefaultBrowser, string.Empty, true, 7, 0), (settings.GetOpenBrowserAutomatically(), settings.GetAuthorizationMethod(), settings.GetLoginRepoId(), settings.GetEchoing(), settings.GetEchoDays(), settings.GetBackupEchoDays()));
            Assert.Equal((false, 120), (settings.GetContentServerSupported(), settings.GetMaxRequestTimeoutSeconds()));
            // The default file storage location is Library/mileVio under HOME.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "mileVio"), settings.GetFileStorageLocation());
            try
            {
                settings.SetActiveHost("eu.docvault.example");
                settings.SetActiveHostShortName("UK");
                settings.SetSupportLogging(true);
                settings.SetProxySettings("Manual");
                settings.SetHTTPProxyHost("proxy.example.com");
                settings.SetProxyPort(8080);
                settings.SetLanguage("DE");
                settings.SetOpenBrowserAutomatically(true);
                settings.SetLoginRepoId("repo");
                settings.SetContentServerSupported(true);
                settings.SetMaxRequestTimeoutSeconds(30);
                settings.SetMileVioHasBeenLaunched(!launched);
                // These are written straight into Preferences under the keys SettingsManager
                // reads, and the lowercase "builtinbrowser" must map to BuiltInBrowser.
                Preferences.Set("authorizationMethod", "builtinbrowser");
                Preferences.Set("echoing", false);
                Preferences.Set("echoDays", 3);
                Preferences.Set("backupEchoDays", 2);

                // A second instance must see every value, which shows they were stored and not
                // only cached in the first.
                var read = new SettingsManager();
                Assert.Equal(("eu.docvault.example", "UK", true, "Manual", "proxy.example.com", 8080, "DE"), (read.GetActiveHost(), read.GetActiveHostShortName(), read.GetSupportLogging(), read.GetProxySettings(), read.GetHTTPProxyHost(), read.GetProxyPort(), read.GetLanguage()));
                Assert.Equal((true, AuthorizationMethod.BuiltInBrowser, "repo", false, 3, 2), (read.GetOpenBrowserAutomatically(), read.GetAuthorizationMethod(), read.GetLoginRepoId(), read.GetEchoing(), read.GetEchoDays(), read.GetBackupEchoDays()));
                Assert.Equal((true, 30, !launched), (read.GetContentServerSupported(), read.GetMaxRequestTimeoutSeconds(), read.GetMileVioHasBeenLaunched()));

                read.RemoveHTTPProxyHostFromDefaults();
                read.RemoveProxyPortFromDefaults();
                // An unrecognised method string falls back to DefaultBrowser, as the first
                // instance reads at the next line.
                Preferences.Set("authorizationMethod", "none of them");
                Assert.Equal((string.Empty, 0, AuthorizationMethod.DefaultBrowser), (settings.GetHTTPProxyHost(), settings.GetProxyPort(), settings.GetAuthorizationMethod()));
            }
            finally
            {
                settings.SetActiveHost(activeHost);
                settings.SetMileVioHasBeenLaunched(launched);
                // These are the Preferences keys behind the setters above, and removing them
                // restores the defaults for later tests.
                foreach (string key in new[] { "activeHostShortName", "supportLogging", "proxySettings", "language", "openBrowserAutomatically", "LoginRepoID", "contentserverSupported", "maxRequestTimeoutSeconds", "authorizationMethod", "echoing", "echoDays", "backupEchoDays" })
                {
                    Preferences.Remove(key);
                }
            }
        }

        [Fact]
        public void TheServerSettingsWindowClosesWithTheHostChosenOrWithNothingWhenTheActiveOneStays()
        {
            var settings = new SettingsManager();
            settings.SetActiveHost("vault.docvault.example");
            try
            {
                // The "open" marker tells a window that never closed apart from one closed with
                // null.
                object closedWith = "open";
                var window = new ServerSettingsViewModel(settings) { ClosePopupCommand = new RelayCommand<object>(result => closedWith = result) };
                Assert.Equal(settings.GetAvailableHosts().Count, window.AvailableHosts.Count);
                Assert.Equal("US (vault.docvault.example)", window.SelectedHost.HostDisplayName);

                // Accepting while the selected host is still the active one closes with null.
                window.AcceptHostChangesCommand.Execute(null);
                Assert.Null(closedWith);

                // Picking another host closes with that host's drop-down item, whose HostUrl is
                // checked.
                window.SelectedHost = window.AvailableHosts.Single(host => host.HostShortName == "UK");
                window.AcceptHostChangesCommand.Execute(null);
                Assert.Equal("eu.docvault.example", ((ServerSettingsViewModel.HostDropDownItem)closedWith).HostUrl);
            }
            finally
            {
                settings.SetActiveHost("localhost");
            }
        }

        [Fact]
        public void TheSuspendLoginWindowGivesTheCheckedIntervalsHoursOrNoneAndItsLinkAsksForANewSignIn()
        {
            bool closed = false;
            var window = new SuspendLoginConfirmationViewModel { CloseWindowCommand = new RelayCommand(() => closed = true) };
            window.SelectedSuspendLoginTimeInterval = window.SuspendLoginTimeIntervals.Single(interval => interval.Value == "4 hours");
            // With the box unchecked the chosen interval gives 0 hours.
            Assert.Equal(0, window.GetSuspendLoginTime());
            window.IsSuspendLoginChecked = true;
            Assert.Equal(4, window.GetSuspendLoginTime());
            Assert.False(window.ShouldRestartLoginProcess);

            // The link sets ShouldRestartLoginProcess and also runs CloseWindowCommand.
            window.RestartLoginProcessCommand.Execute(null);
            Assert.True(window.ShouldRestartLoginProcess && closed);
        }
    }
}
