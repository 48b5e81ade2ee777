/*
 * Runs the interactive OAuth sign-in for a host. TryLogin admits one caller at a time and returns
 * true at once if the OAuth service already holds an access token. Otherwise it shows a login
 * dialog that uses either the system browser or an embedded one, as the settings choose. When the
 * caller allows it, a failed login leads to a dialog where the user may pause further prompts for
 * some hours; that pause is kept in this instance and checked on later calls.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;
using ZentaNor.MileVio.Common.Models;
using ZentaNor.Login.Contracts.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaNor.MileVio.Client.Common
{
    public sealed class LoginFormManager : ILoginFormManager, IDisposable
    {
        /// <summary>
        /// Placeholders: {0} is the host name, {1} the client id, {2} the redirect URI, {3} the
        /// state, and {4} either a whr parameter or nothing.
        /// </summary>
        private const string OAuthUri = "https://{0}/neWeb2/OAuth.aspx?ie7warn=N&client_id={1}&scope=full&response_type=code&redirect_uri={2}&State={3}{4}";
        private const string LogOutUri = "https://{0}/neWeb2/mobile/logout.aspx";
        /// <summary>
        /// Redirect address that goes into the login URL for the system-browser flow and is handed
        /// to that dialog.
        /// </summary>
        private const string DefaultBrowserRedirectUri = "milevio://OAuthCallback";
        /// <summary>
        /// The embedded flow puts this address into the login URL and passes it again to the code
        /// exchange.
        /// </summary>
        private const string EmbeddedBrowserRedirectUri = "https://localhost/";
        private const string WhrParameterFormat = "&whr={0}";

        private readonly SemaphoreSlim syncObject;
        private readonly IApplicationWindowsManager applicationWindowsManager;
        private readonly ISettingsManager settingsManager;
        private readonly ILogger logger;

        /// <summary>
        /// UTC time before which a caller that allows suspending gets false without any dialog. It
        /// is set only when the user picks a positive number of hours.
        /// </summary>
        private DateTime? suspendLoginDueTime;

        public LoginFormManager([NotNull] IApplicationWindowsManager applicationWindowsManager, [NotNull] ISettingsManager settingsManager, [NotNull] ILogger logger)
        {
            syncObject = new SemaphoreSlim(1);
            this.applicationWindowsManager = applicationWindowsManager ?? throw new ArgumentNullException(nameof(applicationWindowsManager));
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> TryLogin([NotNull] IOAuthService oAuthService, [NotNull] HostInfo hostInfo, bool allowLoginFormSuspending)
        {
            ArgumentNullException.ThrowIfNull(oAuthService, nameof(oAuthService));
            ArgumentNullException.ThrowIfNull(hostInfo, nameof(hostInfo));

            logger.LogDebug("Attempting to login");

            // The semaphore has an initial count of 1, so concurrent calls queue here; finally
            // releases it even when the login throws.
            syncObject.Wait();
            try
            {
                // A fresh state value for each attempt; it goes into the login URL and to the
                // dialog's view model, and restarts reuse it.
                var state = Guid.NewGuid().ToString();

                if (await UserIsLoggedIn(oAuthService, hostInfo).ConfigureAwait(false))
                {
                    logger.LogDebug("User is already logged in.");
                    return true;
                }


                return await DisplayLoginForm(oAuthService, hostInfo, state, allowLoginFormSuspending);

            }
            finally
            {
                syncObject.Release();
            }
        }

        public void Dispose()
        {
            // After this, later TryLogin calls throw ObjectDisposedException from the semaphore.
            syncObject.Dispose();
        }

        private async Task<bool> DisplayLoginForm(IOAuthService oAuthService, HostInfo hostInfo, string state, bool allowLoginFormSuspending)
        {
            // Example: the user chose 4 hours at 10:00 UTC. Until 14:00, calls that allow
            // suspending return false here, while calls that forbid it still show the form.
            if (allowLoginFormSuspending && suspendLoginDueTime is not null && suspendLoginDueTime > DateTime.UtcNow)
            {
                return false;
            }

            bool loginformResult;
            // Any stored method other than DefaultBrowser takes the embedded branch below.
            var authorizationMethod = settingsManager.GetAuthorizationMethod();

            if (authorizationMethod == AuthorizationMethod.DefaultBrowser)
            {
                loginformResult = await LoginUsingSystemBrowser(oAuthService, hostInfo, state);
            }
            else
            {
                loginformResult = await LoginUsingEmbeddedBrowser(oAuthService, hostInfo, state);
            }

            // Only a failed attempt with suspending allowed asks the user what to do next.
            if (!loginformResult && allowLoginFormSuspending)
            {
                var suspendLoginViewModel = await applicationWindowsManager.ShowModal<SuspendLoginConfirmationView, SuspendLoginConfirmationViewModel>();
                int suspendLoginHours = suspendLoginViewModel.GetSuspendLoginTime();

                // A positive hour count takes precedence over a restart request; zero or less with
                // no restart leaves the result false.
                if (suspendLoginHours > 0)
                {
                    suspendLoginDueTime = DateTime.UtcNow.AddHours(suspendLoginHours);
                    logger.LogDebug($"Login process supended due: {suspendLoginDueTime}.");

                    return false;
                }
                else if (suspendLoginViewModel.ShouldRestartLoginProcess)
                {
                    // A restart repeats the whole sequence with the same state, including this
                    // dialog if the login fails again.
                    loginformResult = await DisplayLoginForm(oAuthService, hostInfo, state, allowLoginFormSuspending);
                }
            }

            return loginformResult;
        }

        private async Task<bool> UserIsLoggedIn(IOAuthService oAuthService, HostInfo hostInfo)
        {
            var accessToken = await oAuthService.GetAccessTokenAsync(hostInfo).ConfigureAwait(false);
            return !string.IsNullOrEmpty(accessToken);
        }

        private async Task<bool> LoginUsingEmbeddedBrowser(IOAuthService oAuthService, HostInfo hostInfo, string state)
        {
            logger.LogDebug("Trying to log in using embedded browser.");

            var logoutUri = new Uri(string.Format(LogOutUri, hostInfo.Name));
            var loginViewModel = await applicationWindowsManager.ShowModal<LoginWithEmbeddedBrowserView, LoginWithEmbeddedBrowserViewModel>(null, x =>
            {
                x.LoginUri = new Uri(BuildLoginUriString(hostInfo, EmbeddedBrowserRedirectUri, state));
                x.LogoutUri = logoutUri;
                x.NavigatingUri = logoutUri;
                x.State = state;
            });

            // Success needs a result that is marked successful and carries a non-empty code; a
            // null result counts as failure.
            if (loginViewModel.AuthorizationResult?.Successful != true || string.IsNullOrEmpty(loginViewModel.AuthorizationResult?.Code))
            {
                logger.LogDebug("Login attempt failed or cancelled.");
                return false;
            }

            // OAuth requires the code exchange to name the same redirect URI as the authorization
            // request. This exchange cannot be cancelled.
            return await oAuthService.ObtainTokensByCodeAsync(loginViewModel.AuthorizationResult.Code, hostInfo, EmbeddedBrowserRedirectUri, CancellationToken.None).ConfigureAwait(false);
        }

        private async Task<bool> LoginUsingSystemBrowser(IOAuthService oAuthService, HostInfo hostInfo, string state)
        {
            logger.LogDebug("Trying to log in using system browser.");

            // The returned view model is ignored; success depends only on whether the OAuth
            // service holds an access token once the dialog closes.
            await applicationWindowsManager.ShowModal<LoginWithDefaultBrowserView, LoginWithDefaultBrowserViewModel>(null, x =>
            {
                x.AuthorizationUri = BuildLoginUriString(hostInfo, DefaultBrowserRedirectUri, state);
                x.HostInfo = hostInfo;
                x.RedirectUri = DefaultBrowserRedirectUri;
                x.OAuthService = oAuthService;
                x.State = state;
            });

            var accessToken = await oAuthService.GetAccessTokenAsync(hostInfo).ConfigureAwait(false);
            return !string.IsNullOrEmpty(accessToken);
        }

        private string BuildLoginUriString(HostInfo hostInfo, string redirectUri, string state)
        {
            var loginRepoId = settingsManager.GetLoginRepoId();

            return string.Format(
                OAuthUri,
                hostInfo.Name,
                hostInfo.ClientId,
                redirectUri,
                state,
                string.IsNullOrWhiteSpace(loginRepoId) ? string.Empty : string.Format(WhrParameterFormat, loginRepoId));
        }
    }
}
