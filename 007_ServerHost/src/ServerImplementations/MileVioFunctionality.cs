using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Authentication;

using Microsoft.Extensions.Logging;

using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Extensions;
using ZentaNor.MileVio.Contracts.Attributes;
using ZentaNor.MileVio.Contracts.Interfaces;
using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;
using ZentaNor.MileVio.ServerHost.Resources.Texts;
using ZentaNor.MileVio.Rest.Contracts;
using ZentaNor.MileVio.Common.Models;
using ZentaNor.MileVio.Common.Enums;
using callaTix.Models;
using System.Collections.Generic;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <summary>
    /// An implementation of the <see cref="IMileVioFunctionality" /> interface.
    /// </summary>
    public class MileVioFunctionality : IMileVioFunctionality
    {
        private readonly IOAuthService oAuthService;

        private readonly IAuthorizationDataStorage authorizationDataStorage;

        private readonly IHostSettingsProvider hostSettingsProvider;

        private readonly IMessageBoxManager messageBoxManager;

        private readonly ILoginFormManager loginFormManager;

        private readonly ILogger logger;

        private readonly ISettingsManager settingsManager;

        private readonly IOperatingSystemSpecificOperationsHelper operatingSystemHelper;

        private readonly IRestClient restClient;

        private readonly ICallaTixController callaTixController;

        /// <summary>
        /// Initializes a new instance of the <see cref="MileVioFunctionality" /> class.
        /// </summary>
        /// <param name="oAuthService">OAuthService.</param>
        /// <param name="authorizationDataStorage">AuthorizationDataStorage.</param>
        /// <param name="hostSettingsProvider">HostSettingsProvider.</param>
        /// <param name="messageBoxManager">MessageBoxManager.</param>
        /// <param name="loginFormManager">LoginFormManager.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="settingsManager">SettingsManager.</param>
        /// <param name="operatingSystemHelper">OperatingSystemHelper.</param>
        /// <param name="restClient">RestClient.</param>
        /// <param name="callaTixController">CallaTixController.</param>
        public MileVioFunctionality(
            [NotNull] IOAuthService oAuthService,
            [NotNull] IAuthorizationDataStorage authorizationDataStorage,
            [NotNull] IHostSettingsProvider hostSettingsProvider,
            [NotNull] IMessageBoxManager messageBoxManager,
            [NotNull] ILoginFormManager loginFormManager,
            [NotNull] ILogger logger,
            [NotNull] ISettingsManager settingsManager,
            [NotNull] IOperatingSystemSpecificOperationsHelper operatingSystemHelper,
            [NotNull] IRestClient restClient,
            [NotNull] ICallaTixController callaTixController)
        {
            // Every dependency is required; any null one throws ArgumentNullException here rather
            // than failing on first use.
            this.oAuthService = oAuthService ?? throw new ArgumentNullException(nameof(oAuthService));
            this.authorizationDataStorage = authorizationDataStorage ?? throw new ArgumentNullException(nameof(authorizationDataStorage));
            this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
            this.messageBoxManager = messageBoxManager ?? throw new ArgumentNullException(nameof(messageBoxManager));
            this.loginFormManager = loginFormManager ?? throw new ArgumentNullException(nameof(loginFormManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.operatingSystemHelper = operatingSystemHelper ?? throw new ArgumentNullException(nameof(operatingSystemHelper));
            this.restClient = restClient ?? throw new ArgumentNullException(nameof(restClient));
            this.callaTixController = callaTixController ?? throw new ArgumentNullException(nameof(callaTixController));
        }

        /// <inheritdoc/>
        /// <summary>
        /// A request to get the access token.
        /// Opens login forms if the method was not able to retrieve the tokens.
        /// </summary>
        /// <param name="tryObtainToken">A value indicating
        /// whether the method should try to obtain a new token before showing the form.</param>
        /// <returns>An access token.</returns>
        public string ShowLoginForm(bool tryObtainToken)
        {
            try
            {
                var hostInfo = hostSettingsProvider.GetCurrentSettings();
                // A refresh is attempted only when the caller asks for it. If it succeeds, the
                // token is returned without any login UI.
                if (tryObtainToken &&
                    oAuthService.RefreshSessionTokensAsync(hostInfo).GetSyncResult(false))
                 {
                    return oAuthService.GetAccessTokenAsync(hostInfo).GetSyncResult(false);
                 }

                // Reached when refresh was skipped or returned false. The logout runs before the
                // login, so the login is never attempted on top of the existing session.
                callaTixController.LogoutFromZentaNor();

                // True here means that the user just started the program.
                callaTixController.LoginToZentaNor(true);
                return oAuthService.GetAccessTokenAsync(hostInfo).GetSyncResult(false);
            }
            catch (Exception ex)
            {
                // Any failure, whether in refresh, logout, login or token read, is logged under
                // this one message and ends in a null return. Callers must handle null rather than
                // an exception.
                logger.LogError(ex, "TryObtainTokenByRefreshToken error");
            }

            return null;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Shows an error message.
        /// </summary>
        /// <param name="errorMessage">An error message text.</param>
        public void ShowErrorMessage(string errorMessage)
        {
            this.messageBoxManager.ShowMessageBox(Resources.Texts.Resources.ZentaNorMessageBoxTitle, errorMessage, MessageBoxType.Error);
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns a stored access token, or empty if the token is not stored.
        /// </summary>
        /// <returns>An access token.</returns>
        public string GetStoredAccessToken()
        {
            var foundSettings = hostSettingsProvider.GetCurrentSettings();
            // Unlike ShowLoginForm, exceptions from the token lookup are not caught here and reach
            // the caller.
            return oAuthService.GetAccessTokenAsync(foundSettings).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        /// <summary>
        /// Retrieves a user agent for a client application.
        /// </summary>
        /// <returns>A user agent name.</returns>
        public string GetUserAgent()
        {
            // Example: application version "1.2.3" gives the user agent "mileVio 1.2.3".
            return "mileVio " + operatingSystemHelper.GetApplicationVersion();
        }

        /// <inheritdoc/>
        /// <summary>
        /// This method is deprecated now.
        /// </summary>
        /// <returns>false.</returns>
        public bool ndOfficeAvailable()
        {
            return false;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the ndOffice extension list. This method always returns an empty list.
        /// </summary>
        /// <returns>An empty list.</returns>
        public System.Collections.Generic.List<string> ndOfficeExtensionList()
        {
            return new List<string>();
        }

        /// <inheritdoc/>
        /// <summary>
        /// Method which identifies whether the session is locked.
        /// This method always returns false.
        /// </summary>
        /// <returns>
        /// false.
        /// </returns>
        public bool IsSessionLocked()
        {
            return false;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Method to validate if current logged nd user is the same that the one passed to the server.
        /// </summary>
        /// <param name="user">Nd user GUID.</param>
        /// <returns>true if user already logged; otherwise, false.</returns>
        public bool CheckMileVioLogin(string user)
        {
            logger.LogDebug("Checking stored mileVio user.");
            // A missing or whitespace user fails as unauthorized, not as an argument error, and
            // before any login is attempted.
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new UnauthorizedAccessException("A user guid must be provided");
            }

            var userInfoResult = authorizationDataStorage.GetUserInfo();

            // With no stored user, a login is forced. After it, both a non-empty access token and
            // freshly stored user info are required; if either is missing the call throws.
            if (userInfoResult == null)
            {
                callaTixController.LoginToZentaNor(true);
                var foundSettings = hostSettingsProvider.GetCurrentSettings();
                var updatedTokenResult = oAuthService.GetAccessTokenAsync(foundSettings).GetSyncResult(false);

                if (string.IsNullOrEmpty(updatedTokenResult))
                {
                    logger.LogDebug("Checking stored mileVio user. !LoginSync");
                    throw new UnauthorizedAccessException("The request's user cannot be verified");
                }

                var updatedUserResult = authorizationDataStorage.GetUserInfo();
                if (updatedUserResult == null)
                {
                    logger.LogDebug("Checking stored mileVio user. !updatedUserResult.HasResult");
                    throw new UnauthorizedAccessException("The request's user cannot be verified");
                }

                userInfoResult = updatedUserResult;
            }

            logger.LogDebug("Checking stored mileVio user. userGuid.Equals");

            // string.Equals is ordinal and case-sensitive, so the same GUID in different letter
            // case does not match.
            if (string.Equals(user, userInfoResult?.Id))
            {
                logger.LogDebug("User guid is expected.");
                return true;
            }

            // This method never returns false: a mismatch is reported only by throwing.
            throw new UnauthorizedAccessException("The request's user is not the stored user.");
        }

        /// <inheritdoc/>
        /// <summary>
        /// Launches a login form.
        /// </summary>
        public bool TryLogin()
        {
            // The login UI is always launched, even if a valid token is already stored. Success
            // means a non-empty token afterwards.
            callaTixController.LoginToZentaNor(true);
            var foundSettings = hostSettingsProvider.GetCurrentSettings();

            return !string.IsNullOrEmpty(oAuthService.GetAccessTokenAsync(foundSettings).GetSyncResult(false));
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the created time of a file specified.
        /// </summary>
        /// <param name="filePath">A file path.</param>
        /// <returns>The file creation time.</returns>
        public DateTime GetCreatedTime(string filePath)
        {
            return operatingSystemHelper.GetFileCreatedTime(filePath);
        }

        /// <inheritdoc/>
        /// <summary>
        /// Echo location isn't supported here. This method always returns true.
        /// </summary>
        public bool SetEchoLocation(string path)
        {
            return true;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns true/false for echoing action availability.
        /// </summary>
        /// <returns>echoing allowance.</returns>
        public bool Echoing()
        {
            return settingsManager.GetEchoing();
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the echoRetention setting.
        /// </summary>
        /// <returns>inventory setting.</returns>
        public int GetEchoRetention()
        {
            return settingsManager.GetEchoDays();
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the BackupEchoRetention setting.
        /// </summary>
        /// <returns>inventory setting in days.</returns>
        public int GetBackupEchoRetention()
        {
            return settingsManager.GetBackupEchoDays();
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the fileStorageLocation setting.
        /// </summary>
        /// <returns>file storage location setting.</returns>
        public string GetFileStorageLocation()
        {
            var location = settingsManager.GetFileStorageLocation();
            // Creates the folder and any missing parents on every call; nothing happens if it
            // exists. An invalid or empty setting throws here.
            Directory.CreateDirectory(location);
            return location;
        }

        /// <summary>
        /// Returns the permission level to the Integrated Shell Extension.
        /// This method always returns false.
        /// </summary>
        /// <returns>False.</returns>
        public bool GetUseMapi()
        {
            return false;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns the application version.
        /// </summary>
        /// <returns>A mileVio Version.</returns>
        public string Version()
        {
            return operatingSystemHelper.GetApplicationVersion();
        }

        /// <inheritdoc/>
        /// <summary>
        /// This method always returns true.
        /// </summary>
        public bool SetEchoRetention(int days)
        {
            return true;
        }

        /// <inheritdoc/>
        /// <summary>
        /// This method always returns true.
        /// </summary>
        public bool SetUseMapi(bool useMapi)
        {
            return true;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Returns an information about imported websites.
        /// This functionality isn't implemented yet. This method always returns an empty string.
        /// </summary>
        /// <param name="shortForm">A value indicating whether to use long form.</param>
        /// <param name="extensionId">An extension ID.</param>
        /// <returns>An empty string.</returns>
        public string GetImportedWebSitesInfo(bool shortForm, string extensionId)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Retrieves stored user id from ndClient storage.
        /// </summary>
        /// <returns>A stored user id or empty string.</returns>
        public string GetStoredMileVioUserId()
        {
            // Empty string both when no user info is stored and when its Id is null.
            return authorizationDataStorage.GetUserInfo()?.Id ?? string.Empty;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Set Extended Attributes to File.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="id">The document id.</param>
        /// <param name="version">The document version.</param>
        /// <returns>
        /// true if the attributes were written; otherwise, false.
        /// </returns>
        public bool WriteExtendedAttributes(string filePath, string id, string version)
        {
            logger.LogDebug("Writing extended attributes to file:" + filePath);
            try
            {
                // Readers of these attributes must use the same keys, "docId" and "ver".
                var documentAttributes = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "docId", id }
                    ,
                    { "ver", version }
                };

                this.operatingSystemHelper.WriteAttributeToFile(documentAttributes, filePath);
            }
            catch (Exception e)
            {
                // Any exception from the write is swallowed after logging. This method reports
                // failure only through false.
                logger.LogError(e, "Unable to write extended attributes to file: " + filePath + ".");
                return false;
            }

            return true;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Starts process of sending an email using outlook.
        /// </summary>
        /// <param name="documents">Documents to send.</param>
        /// <param name="addresses">Destination addresses.</param>
        /// <param name="subject">Email subject.</param>
        /// <param name="html">Email body html part.</param>
        /// <param name="plainText">Email body plain text.</param>
        /// <returns> true if  email sent; otherwise, false.</returns>
        public object Email(
            List<EmailAttachment> documents,
            string addresses,
            string subject,
            string html,
            string plainText)
        {
            return operatingSystemHelper.Email(documents, addresses, subject, html, plainText);
        }

        public void EnableLoopBackIfNeeded()
        {
        }
    }
}
