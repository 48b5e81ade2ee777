/*
 * Builds the SimpleInjector container of the server host. The objects passed in from outside are
 * registered as instances, and a MileVioStorage under the user's application-data folder backs
 * storage. Each service interface is mapped to its class through Register, which makes one
 * singleton registration per implementation type. InitializeContainer then calls Verify and wraps
 * the container as IInjectionContainer. Verify builds every registration, so a missing dependency
 * throws there rather than at the first resolve. After that the container is locked, so
 * InitializeContainer is meant to run once.
 */
namespace ZentaNor.MileVio.ServerHost.IoC
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using callaTix;
    using Microsoft.Extensions.Logging;
    using SimpleInjector;
    using ZentaNor.IoC.Interfaces;
    using ZentaNor.IoC.SimpleInjector;
    using ZentaNor.MileVio.Common;
    using ZentaNor.MileVio.Contracts.Interfaces;
    using ZentaNor.MileVio.Rest;
    using ZentaNor.MileVio.Rest.Contracts;
    using ZentaNor.MileVio.Rest.Infrastructure;
    using ZentaNor.MileVio.Rest.Infrastructure.Resilience;
    using ZentaNor.MileVio.ServerHost.Helpers;
    using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;
    using ZentaNor.MileVio.ServerHost.Login.ConcreteClasses;
    using ZentaNor.MileVio.ServerHost.Login.Interfaces;
    using ZentaNor.MileVio.ServerHost.ServerImplementations;

    /// <summary>
    /// Registers the services of the server host, all singletons.
    /// </summary>
    public class ContainerBuilder
    {
        private readonly Container container;
        private readonly SimpleInjectorRegistrationFactory registrationFactory;
        /// <summary>
        /// Keyed by implementation type, so a second Register with the same implementation reuses
        /// the entry and both services resolve to one instance.
        /// </summary>
        private readonly Dictionary<Type, Registration> registrations;
        private readonly ISettingsManager settingsManager;
        private readonly ILoginFormManager loginFormManager;
        private readonly IMessageBoxManager messageBoxManager;
        private readonly ICallaTixController callaTixController;
        private readonly ILogger logger;

        public ContainerBuilder(
            Container container,
            SimpleInjectorRegistrationFactory registrationFactory,
            RegistrationsComparer registrationsComparer,
            ISettingsManager settingsManager,
            ILoginFormManager loginFormManager,
            IMessageBoxManager messageBoxManager,
            ICallaTixController callaTixController,
            ILogger logger)
        {
            this.container = container;
            this.registrationFactory = registrationFactory;
            // The passed comparer decides when two implementation types count as the same key.
            this.registrations = new Dictionary<Type, Registration>(registrationsComparer);
            this.settingsManager = settingsManager;
            this.loginFormManager = loginFormManager;
            this.messageBoxManager = messageBoxManager;
            this.callaTixController = callaTixController;
            this.logger = logger;
        }

        public IInjectionContainer InitializeContainer()
        {
            // Each instance is registered under the declared type of its field, such as
            // ISettingsManager, because that is the inferred generic argument.
            container.RegisterInstance(settingsManager);
            container.RegisterInstance(loginFormManager);
            container.RegisterInstance(messageBoxManager);
            container.RegisterInstance(callaTixController);
            container.RegisterInstance(logger);
            // The storage path is <ApplicationData>/mileVio/storage. SpecialFolderOption.Create
            // makes the application-data folder if it is missing, and MileVioStorage creates its
            // own folder on first write.
            container.RegisterInstance<IMileVioStorage>(new MileVioStorage(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "mileVio", "storage")));

            Register<IMileVioFunctionality, MileVioFunctionality>();
            Register<IFileManager, FileManager>();
            Register<IDocumentManager, DocumentManager>();
            Register<IMileVioLogger, MileVioLogger>();
            Register<IOfflineModeManager, OfflineModeManager>();
            Register<IChromeExtensionFunctionality, ChromeExtensionFunctionality>();
            Register<IFileStorageLocationCleaner, FileStorageLocationCleaner>();
            Register<IFileSystemHelper, FileSystemHelper>();
            Register<IOperatingSystemSpecificOperationsHelper, OperatingSystemSpecificOperationsHelper>();
            Register<IHostInfoCollectionProvider, HostInfoCollectionProvider>();
            Register<IHostSettingsProvider, HostSettingsProvider>();

            // AuthorizationDataStorage below keeps its tokens in the IMileVioStorage instance
            // registered above.
            Register<IOAuthService, OAuthService>();
            Register<IAuthorizationProvider, AuthorizationProvider>();
            Register<IAuthorizationDataStorage, AuthorizationDataStorage>();
            Register<IRestClient, RestClient>();
            Register<IFluentClientFactory, FluentClientFactory>();
            Register<IAuthorizedFluentClientFactory, AuthorizedFluentClientFactory>();
            Register<ICommonPolicyProvider, CommonRestPolicyProvider>();
            Register<IAuthorizedPolicyProvider, AuthorizedRestPolicyProvider>();

            // Server is registered under its own class so it can be resolved directly.
            Register<Server, Server>();

            // Verify builds every registration and throws on a missing or unresolvable dependency.
            container.Verify();
            return new SimpleInjectorContainerWrapper(container);
        }

        private void Register<TService, TImplementation>()
            where TService : class
            where TImplementation : class, TService
        {
            // The first service for an implementation creates its singleton; later ones reuse it.
            if (!registrations.TryGetValue(typeof(TImplementation), out Registration registration))
            {
                registration = registrationFactory.CreateSingleton<TImplementation>(container);
                registrations.Add(typeof(TImplementation), registration);
            }

            // Maps the service type to the shared registration, which carries the singleton
            // lifestyle from CreateSingleton.
            container.AddRegistration<TService>(registration);
        }
    }
}
