/*
 * Login asks the login form manager to run the sign-in with the OAuth service and the current host
 * settings; only after that succeeds does it read the user's info over REST and store a copy. Any
 * exception during login is logged and gives false. Logout revokes the session tokens only when an
 * access token is stored, then clears the stored user info and tokens whether or not the revoke
 * succeeded.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Rest.Contracts;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses;

/// <summary>
/// Signs the user in to ZentaNor on the current host, and out again.
/// </summary>
public class AuthorizationProvider : IAuthorizationProvider
{
    private readonly ILoginFormManager loginFormManager;
    private readonly IOAuthService oAuthService;
    private readonly IHostSettingsProvider hostSettingsProvider;
    private readonly IAuthorizationDataStorage authorizationDataStorage;
    private readonly IRestClient restClient;
    private readonly ILogger logger;

    /// <summary>
    /// Creates instance of <see cref="AuthorizationProvider"/> class
    /// </summary>
    /// <param name="loginFormManager">Runs the interactive sign-in.</param>
    /// <param name="oAuthService">Obtains, refreshes and revokes the session tokens.</param>
    /// <param name="hostSettingsProvider">Gives the current host.</param>
    /// <param name="authorizationDataStorage">Keeps the tokens and the signed-in user's info.</param>
    /// <param name="restClient">Reads the signed-in user's info.</param>
    /// <param name="logger">Logger.</param>
    public AuthorizationProvider([NotNull] ILoginFormManager loginFormManager, [NotNull] IOAuthService oAuthService,
                                 [NotNull] IHostSettingsProvider hostSettingsProvider, [NotNull] IAuthorizationDataStorage authorizationDataStorage,
                                 [NotNull] IRestClient restClient, [NotNull] ILogger logger)
    {
        this.loginFormManager = loginFormManager ?? throw new ArgumentNullException(nameof(loginFormManager));
        this.oAuthService = oAuthService ?? throw new ArgumentNullException(nameof(oAuthService));
        this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
        this.authorizationDataStorage = authorizationDataStorage ?? throw new ArgumentNullException(nameof(authorizationDataStorage));
        this.restClient = restClient ?? throw new ArgumentNullException(nameof(restClient));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<bool> LoginToZentaNorAsync(bool allowLoginFormSuspending)
    {
        try
        {
            var hostInfo = hostSettingsProvider.GetCurrentSettings();
            // allowLoginFormSuspending is handed on unchanged; a false result means the sign-in
            // failed or was cancelled, and nothing is stored.
            if (!await loginFormManager.TryLogin(oAuthService, hostInfo, allowLoginFormSuspending).ConfigureAwait(false))
            {
                logger.LogDebug("Login to ZentaNor failed or was cancelled.");
                return false;
            }

            // CancellationToken.None means this read cannot be cancelled from here.
            var userInfo = await restClient.GetUserInfoAsync(null, CancellationToken.None).ConfigureAwait(false);
            // Only these fields are copied, and Updated records the save time in UTC.
            authorizationDataStorage.SaveUserInfo(new UserInfo
            {
                Id = userInfo.Id,
                Email = userInfo.Email,
                DisplayName = userInfo.DisplayName,
                Organization = userInfo.Organization,
                PrimaryCabinet = userInfo.PrimaryCabinet,
                Updated = DateTime.UtcNow
            });

            logger.LogDebug("Logged in to ZentaNor.");
            return true;
        }
        catch (Exception ex)
        {
            // Covers failures of the host settings, the sign-in, the user info read and the
            // storage alike; each ends in the false below.
            logger.LogError(ex, "Login to ZentaNor failed.");
        }

        return false;
    }

    /// <inheritdoc />
    public async Task LogoutFromZentaNorAsync()
    {
        // The && means the revoke call is made only when an access token is stored; a false answer
        // from it only logs a warning.
        if (!string.IsNullOrEmpty(authorizationDataStorage.GetAccessToken()) &&
            !await oAuthService.RevokeSessionTokensAsync(hostSettingsProvider.GetCurrentSettings()).ConfigureAwait(false))
        {
            logger.LogWarning("Session tokens were not revoked.");
        }

        // Runs after a failed revoke too, so the local sign-in is cleared either way.
        authorizationDataStorage.ResetCurrentUserInfo();
        logger.LogDebug("Logged out from ZentaNor.");
    }
}
