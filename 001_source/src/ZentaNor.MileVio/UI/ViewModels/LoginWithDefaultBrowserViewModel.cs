/*
 * Runs an OAuth authorization-code sign-in in the system browser and reports progress and failure
 * through bindable flags. OAuthService, HostInfo, AuthorizationUri, RedirectUri and State must be
 * set before StartAuthenticationProcess runs, or it throws. The returned state is checked, the
 * code is exchanged for tokens, and the window closes on success. One CancellationTokenSource
 * links each attempt to the stop command and to newer attempts.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Authentication;
using ZentaNor.MileVio.Client.Helpers;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Models;
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public sealed partial class LoginWithDefaultBrowserViewModel : WindowBaseViewModel, IDisposable
{
    private readonly ISettingsManager settingsManager;
    private readonly ILogger logger;

    private CancellationTokenSource? authenticationTaskCancellationTokenSource;

    [ObservableProperty] private bool isAuthenticationInProcess;
    [ObservableProperty] private bool openBrowserAutomatically;
    [ObservableProperty] private bool showAuthenticationError;

    public LoginWithDefaultBrowserViewModel(
        [NotNull] ISettingsManager settingsManager, [NotNull] ILogger logger)
    {
        this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        OpenBrowserAutomatically = settingsManager.GetOpenBrowserAutomatically();
    }

    public IOAuthService? OAuthService { get; set; }

    public HostInfo? HostInfo { get; set; }

    public string? AuthorizationUri { get; set; }

    public string? RedirectUri { get; set; }

    public string? State { get; set; }

    [RelayCommand]
    private async Task StartAuthenticationProcess()
    {
        ArgumentNullException.ThrowIfNull(OAuthService, nameof(OAuthService));
        ArgumentNullException.ThrowIfNull(HostInfo, nameof(HostInfo));
        ArgumentException.ThrowIfNullOrEmpty(AuthorizationUri, nameof(AuthorizationUri));
        ArgumentException.ThrowIfNullOrEmpty(RedirectUri, nameof(RedirectUri));
        ArgumentException.ThrowIfNullOrEmpty(State, nameof(State));

        // Cancelling the previous source makes an older attempt that is still waiting on the
        // browser discard its result when it returns.
        authenticationTaskCancellationTokenSource?.Cancel();
        authenticationTaskCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = authenticationTaskCancellationTokenSource.Token;

        ShowAuthenticationError = false;
        IsAuthenticationInProcess = true;

        try
        {
            logger.LogDebug("Trying to log in using system browser.");
            // The authenticator is started on the main thread and returns once the browser reaches
            // RedirectUri.
            WebAuthenticatorResult externalLoginResult = await MainThread.InvokeOnMainThreadAsync(
                () => WebAuthenticator.Default.AuthenticateAsync(new Uri(AuthorizationUri), new Uri(RedirectUri)));

            // The token is not passed to the authenticator, so cancellation is only seen here; the
            // window is reactivated to show the error.
            if (cancellationToken.IsCancellationRequested)
            {
                logger.LogDebug("Login attempt cancelled.");
                ShowAuthenticationError = true;
                ActivateWindowCommand?.Execute(null);
                return;
            }

            // A returned state that differs from State rejects the response, so only the attempt
            // this view model started is accepted.
            if (!string.Equals(AuthorizationHelper.GetState(externalLoginResult), this.State))
            {
                logger.LogDebug("Login attempt failed: Incorrect state.");
                ShowAuthenticationError = true;
                ActivateWindowCommand?.Execute(null);
                return;
            }

            // Exchanges the returned code for tokens; ConfigureAwait(false) lets the code after it
            // continue off the main thread.
            if (!await OAuthService
                  .ObtainTokensByCodeAsync(
                      AuthorizationHelper.GetCode(externalLoginResult), HostInfo, RedirectUri, cancellationToken)
                  .ConfigureAwait(false))
            {
                logger.LogDebug("Login attempt failed.");
                ShowAuthenticationError = true;
                return;
            }

            logger.LogInformation("User is logged in.");
            // Closing the window is marshalled back to the main thread because of the
            // ConfigureAwait(false) above.
            await MainThread.InvokeOnMainThreadAsync(StopAuthenticationProcess);
        }
        catch (Exception exception)
        {
            // Any exception, such as an invalid URI or the authenticator being cancelled, is
            // logged and shown as an error.
            logger.LogError(exception, "Failed to authenticate.");
            ShowAuthenticationError = true;
        }
        finally
        {
            // Runs on every path, so the busy flag is cleared even after an early return.
            IsAuthenticationInProcess = false;
        }
    }

    public void Dispose() => authenticationTaskCancellationTokenSource?.Dispose();

    [RelayCommand]
    private async Task StopAuthenticationProcess()
    {
        // Cancels a running attempt before closing, so its result is discarded if the browser
        // returns later.
        authenticationTaskCancellationTokenSource?.Cancel();
        CloseWindowCommand?.Execute(null);
    }

    [RelayCommand]
    private async Task StartAuthenticationProcessAutomaticallyIfNeeded()
    {
        if (OpenBrowserAutomatically)
        {
            StartAuthenticationProcessCommand.Execute(null);
        }
    }


    [RelayCommand]
    private async Task SaveWindowData() => settingsManager.SetOpenBrowserAutomatically(OpenBrowserAutomatically);
}
