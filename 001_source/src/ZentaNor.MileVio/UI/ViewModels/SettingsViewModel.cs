/*
 * Backs the settings window: loads proxy and logging settings into bindable state, validates host
 * and port only for the manual proxy option, and writes everything back on save. Changing the host
 * stores the choice, logs out on a worker thread, closes the window and starts a new login in the
 * background. Closing goes through CloseWindowCommand, so nothing closes while it is null.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.UI.Views;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;
using ZentaNor.MileVio.ServerHost;
using ZentaNor.MileVio.ServerHost.Login.ConcreteClasses;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public partial class SettingsViewModel : WindowBaseViewModel
{
    private const string NotLoggedInAccountInfo = "You are not logged in!";

    private readonly ISettingsManager settingsManager;
    private readonly ILoggingConfigurationManager loggingConfigurationManager;
    private readonly ICallaTixController callaTixController;
    private readonly IApplicationWindowsManager applicationWindowsManager;
    private readonly ProxySettings proxySettings;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string accountInfo;
    [ObservableProperty] private ProxyOptions proxyOption;
    [ObservableProperty] private bool supportLogging;

    public SettingsViewModel(
        [NotNull] ISettingsManager settingsManager,
        [NotNull] ILoggingConfigurationManager loggingConfigurationManager,
        [NotNull] ICallaTixController callaTixController,
        [NotNull] IApplicationWindowsManager applicationWindowsManager,
        [NotNull] IValidatableObject<string> proxyHost,
        [NotNull] IValidatableObject<int> proxyPort,
        [NotNull] ProxyHostValidationRule proxyHostValidationRule,
        [NotNull] ProxyPortValidationRule proxyPortValidationRule)
    {
        this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        this.loggingConfigurationManager = loggingConfigurationManager ?? throw new ArgumentNullException(nameof(loggingConfigurationManager));
        this.callaTixController = callaTixController ?? throw new ArgumentNullException(nameof(callaTixController));
        this.applicationWindowsManager = applicationWindowsManager ?? throw new ArgumentNullException(nameof(applicationWindowsManager));
        proxySettings = new ProxySettings(settingsManager);

        ProxyHost = proxyHost;
        ProxyHost.RegisterValidationRule(proxyHostValidationRule);
        ProxyHost.Value = proxySettings.ProxyHost;
        ProxyPort = proxyPort;
        ProxyPort.RegisterValidationRule(proxyPortValidationRule);
        ProxyPort.Value = proxySettings.ProxyPort;
        ProxyOption = proxySettings.ProxyOption;
        // The generated change handler runs only when the value actually changes, so it is called
        // here to set validation for the loaded option.
        OnProxyOptionChanged(ProxyOption);
        SupportLogging = settingsManager.GetSupportLogging();
        UpdateAccountInfo();
    }

    public IValidatableObject<string> ProxyHost { get; }

    public IValidatableObject<int> ProxyPort { get; }

    /// <summary>
    /// Host and port are validated only for the Manual option; for any other option their
    /// validation is turned off and earlier errors are cleared.
    /// </summary>
    partial void OnProxyOptionChanged(ProxyOptions value)
    {
        UpdateValidation(ProxyHost, value == ProxyOptions.Manual);
        UpdateValidation(ProxyPort, value == ProxyOptions.Manual);
    }

    private static void UpdateValidation<T>(IValidatableObject<T> proxyValue, bool isValidationEnabled)
    {
        proxyValue.IsValidationEnabled = isValidationEnabled;
        if (isValidationEnabled)
        {
            proxyValue.Validate();
        }
        else
        {
            proxyValue.ClearValidationResult();
        }
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        // The option is always saved; host and port are written only for Manual, and otherwise the
        // stored host and port are removed from the defaults.
        proxySettings.ProxyOption = ProxyOption;
        if (ProxyOption == ProxyOptions.Manual)
        {
            proxySettings.ProxyHost = ProxyHost.Value;
            proxySettings.ProxyPort = ProxyPort.Value;
        }
        else
        {
            settingsManager.RemoveHTTPProxyHostFromDefaults();
            settingsManager.RemoveProxyPortFromDefaults();
        }

        settingsManager.SetSupportLogging(SupportLogging);
        loggingConfigurationManager.UpdateTracingEnabledState(SupportLogging);
        CloseWindowCommand?.Execute(null);
    }

    [RelayCommand]
    private async Task ChangeHost()
    {
        // The popup result is used only when it is a HostDropDownItem; any other result, such as
        // null, returns with no change.
        if (await applicationWindowsManager.ShowPopup<ServerSettingsView, ServerSettingsViewModel>(this) is not ServerSettingsViewModel.HostDropDownItem host)
        {
            return;
        }

        // The new host is stored before the account info is refreshed, so the shown short name is
        // already the new one.
        settingsManager.SetActiveHost(host.HostUrl);
        settingsManager.SetActiveHostShortName(host.HostShortName);
        UpdateAccountInfo();

        IsBusy = true;
        // Logout runs off the UI thread while IsBusy is true; the new login starts only after the
        // window closes, is not awaited, and does not allow the login form to be suspended.
        await Task.Run(callaTixController.LogoutFromZentaNor);
        IsBusy = false;
        CloseWindowCommand?.Execute(null);
        _ = Task.Run(() => callaTixController.LoginToZentaNor(allowLoginFormSuspending: false));
    }

    private void UpdateAccountInfo()
    {
        // Example: an empty or missing display name gives "You are not logged in! - " followed by
        // the active host short name.
        var userName = callaTixController.GetServerUserInfo()?.DisplayName;
        AccountInfo = (string.IsNullOrEmpty(userName) ? NotLoggedInAccountInfo : userName) + " - " + settingsManager.GetActiveHostShortName();
    }
}
