/*
 * Hosts a server and links it to login state. The constructor checks its managers for null, builds
 * a dependency container from them and from the controller itself, sets it as the current
 * container, and resolves the authorization, user-data, OS-helper and cleaner services from it.
 * StartServer first sets up auto startup, then starts the server resolved from the container, and
 * logs failures in either step instead of throwing them. Login and logout wait on the async
 * authorization calls, start or stop the file storage cleaner, and raise LoginStateChanged.
 * Dispose releases the server, the container and the cleaner.
 */
namespace ZentaNor.MileVio.ServerHost
{
    using System.Diagnostics.CodeAnalysis;
    using IoC;
    using Microsoft.Extensions.Logging;
    using ZentaNor.MileVio.Common;
    using ZentaNor.MileVio.Common.Extensions;
    using ZentaNor.Login.Contracts.Models;
    using ZentaNor.MileVio.Contracts.Infrastructure.IoC;
    using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;
    using callaTix;
    using ZentaNor.IoC.Interfaces;
    using ZentaNor.IoC.SimpleInjector;
    using System;

    /// <summary>
    /// The mileVio server controller.
    /// </summary>
    public class CallaTixController : ICallaTixController, IDisposable
    {
        /// <summary>
        /// Path to ssl/tls certificate file.
        /// </summary>
        private const string CertificatePath = "./Contents/Resources/mileVio.pfx";

        private readonly ILogger logger;

        private readonly ILoginFormManager loginFormManager;

        private readonly ISettingsManager settingsManager;

        private readonly IMessageBoxManager messageBoxManager;

        private readonly IAuthorizationProvider authorizationProvider;

        /// <summary>
        /// Built in the constructor and disposed in Dispose, but only when it implements
        /// IDisposable.
        /// </summary>
        private readonly IInjectionContainer containerWrapper;

        private readonly IAuthorizationDataStorage authorizationDataStorage;

        private readonly IOperatingSystemSpecificOperationsHelper operatingSystemSpecificOperationsHelper;

        private readonly IFileStorageLocationCleaner fileStorageLocationCleaner;

        /// <summary>
        /// Null until StartCallaTix resolves it. It is assigned before StartServer runs, so a later
        /// StartServer call returns early even if the first start threw after resolution.
        /// </summary>
        private Server callaTix;

        /// <summary>
        /// Initializes a new instance of the <see cref="CallaTixController"/> class.
        /// </summary>
        /// <param name="loginFormManager">The login form manager.</param>
        /// <param name="settingsManager">The settings manager.</param>
        /// <param name="messageBoxManager">The message box manager.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="System.ArgumentNullException">loginFormManager.</exception>
        public CallaTixController(
            [NotNull] ILoginFormManager loginFormManager,
            [NotNull] ISettingsManager settingsManager,
            [NotNull] IMessageBoxManager messageBoxManager,
            [NotNull] ILogger logger)
        {
            // The null checks run before the container is built because the builder takes these
            // managers.
            this.loginFormManager = loginFormManager ?? throw new ArgumentNullException(nameof(loginFormManager));
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.messageBoxManager = messageBoxManager ?? throw new ArgumentNullException(nameof(messageBoxManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The builder receives this instance while the four resolved fields below are still
            // unset. The container must exist before they can be resolved.
            this.containerWrapper = this.InitializeContainer();
            // Set before the resolutions below.
            InjectionContainer.Current = this.containerWrapper;

            this.authorizationProvider = this.containerWrapper.Resolve<IAuthorizationProvider>();
            this.authorizationDataStorage = this.containerWrapper.Resolve<IAuthorizationDataStorage>();
            this.operatingSystemSpecificOperationsHelper = this.containerWrapper.Resolve<IOperatingSystemSpecificOperationsHelper>();
            this.fileStorageLocationCleaner = this.containerWrapper.Resolve<IFileStorageLocationCleaner>();
        }

        /// <summary>
        /// Occurs when login state changed.
        /// </summary>
        public event EventHandler<bool> LoginStateChanged;

        /// <summary>
        /// Starts the server.
        /// </summary>
        public void StartServer()
        {
            // Auto-startup errors are caught and logged, so the server still starts after them.
            this.ConfigureAutoStartupForMileVio();

            this.StartCallaTix();
        }

        /// <summary>
        /// Logins to zentanor.
        /// </summary>
        /// <param name="allowLoginFormSuspending">if set to <c>true</c> [allow login suspending].</param>
        public void LoginToZentaNor(bool allowLoginFormSuspending)
        {
            // GetSyncResult blocks the calling thread until the async login finishes.
            var isLoggedIn = this.authorizationProvider.LoginToZentaNorAsync(allowLoginFormSuspending).GetSyncResult();

            if (isLoggedIn)
            {
                // The cleaner starts only after a successful login, and a failure to start it is
                // only logged.
                this.StartFileStorageLocationCleaner();
            }

            // Raised with the outcome whether or not login succeeded. If nothing has subscribed,
            // no event is raised.
            this.LoginStateChanged?.Invoke(this, isLoggedIn);
        }

        /// <summary>
        /// Logouts from zentanor.
        /// </summary>
        public void LogoutFromZentaNor()
        {
            // The cleaner is stopped and false is reported after logout, without checking any
            // result.
            this.authorizationProvider.LogoutFromZentaNorAsync().GetSyncResult();
            this.fileStorageLocationCleaner.StopFileStorageLocationCleaner();

            this.LoginStateChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Gets the server user info.
        /// </summary>
        /// <returns>The user info.</returns>
        public UserInfo GetServerUserInfo()
        {
            return this.authorizationDataStorage.GetUserInfo();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Uses the null-conditional because the server is null if it was never started.
            this.callaTix?.Dispose();
            (this.containerWrapper as IDisposable)?.Dispose();
            this.fileStorageLocationCleaner?.Dispose();

            GC.SuppressFinalize(this);
        }

        private IInjectionContainer InitializeContainer()
        {
            var registrationsComparer = new RegistrationsComparer();
            var simpleInjectorRegistrationFactory = new SimpleInjectorRegistrationFactory();
            var containerBuilder = new ContainerBuilder(
                ContainerFactory.CreateContainer(),
                simpleInjectorRegistrationFactory,
                registrationsComparer,
                this.settingsManager,
                this.loginFormManager,
                this.messageBoxManager,
                this,
                this.logger);

            // The returned container is what the constructor resolves its services from.
            return containerBuilder.InitializeContainer();
        }

        /// <summary>
        /// Configures the auto startup for milevio.
        /// </summary>
        private void ConfigureAutoStartupForMileVio()
        {
            try
            {
                // The flag is set only after the helper succeeds. If configuration throws, the
                // flag stays false and the next StartServer call tries again.
                if (!this.settingsManager.GetMileVioHasBeenLaunched())
                {
                    this.operatingSystemSpecificOperationsHelper.ConfigureAutoStartupForMileVio();
                    this.settingsManager.SetMileVioHasBeenLaunched(true);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to configure auto startup for mileVio.");
            }
        }

        private void StartCallaTix()
        {
            // Returns early so that repeated StartServer calls do not resolve or start a second
            // server.
            if (this.callaTix != null)
            {
                return;
            }

            try
            {
                // Configuration receives the container and certificate path before the Server is
                // resolved from that same container.
                CallaTixDelegates.Configure(this.containerWrapper, CertificatePath);
                this.callaTix = this.containerWrapper.Resolve<Server>();
                this.callaTix.StartServer();
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "The server started with error.");
            }
        }

        private void StartFileStorageLocationCleaner()
        {
            try
            {
                // Called only from a successful login.
                this.fileStorageLocationCleaner.StartFileStorageLocationCleaner();
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "File storage location cleaner started with error.");
            }
        }
    }
}
