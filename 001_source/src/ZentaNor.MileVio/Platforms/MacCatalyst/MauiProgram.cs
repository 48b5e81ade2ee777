/*
 * Builds the Mac Catalyst app host. It registers App, the community toolkit, the services, three
 * fonts and a custom handler for WindowContentPage. RegisterServices creates the settings and
 * logging managers by hand, because ConfigureLogger needs them before the container exists.
 * Logging is then sent to NLog, and the managers, views and view models are registered for App's
 * constructor and for later resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Platforms.MacCatalyst;
using ZentaNor.MileVio.Client.UI;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.ServerHost;
using NLog.Extensions.Logging;
using CommunityToolkit.Maui;
using Microsoft.Maui.Hosting;

namespace ZentaNor.MileVio.Client;

/// <summary>
/// Maui app entry point
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Initializes Maui app
    /// When using Publish option it will produce native executable file
    /// </summary>
    /// <returns>Maui app instance</returns>
    public static MauiApp CreateMauiApp() =>
        MauiApp.CreateBuilder()
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .RegisterServices()
            .ConfigureFonts(fonts =>
            {
                // The first argument is the font file and the second is the alias used to refer to
                // it.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("OpenSans-Medium.ttf", "OpenSansMedium");
            })
            .ConfigureMauiHandlers(handlers => handlers.AddHandler(typeof(WindowContentPage), typeof(WindowContentPageHandler)))
            .Build();

    private static void ConfigureLogger(ISettingsManager settingsManager, ILoggingConfigurationManager loggingConfigurationManager, MauiAppBuilder builder)
    {
        // The file storage location from settings has to be known before the loggers are
        // initialized; the support-logging setting then turns tracing on or off.
        loggingConfigurationManager.InitializeLoggers(settingsManager.GetFileStorageLocation());
        loggingConfigurationManager.UpdateTracingEnabledState(settingsManager.GetSupportLogging());

        // Removing the default providers leaves NLog as the only logging output.
        builder.Logging.ClearProviders();
        builder.Logging.AddNLog();

        // Anything that asks for the non-generic ILogger gets the logger for the
        // LoggingConfigurationManager category.
        builder.Services.AddSingleton((Func<IServiceProvider, Microsoft.Extensions.Logging.ILogger>)(s => s.GetRequiredService<ILogger<LoggingConfigurationManager>>()));
    }

    private static MauiAppBuilder RegisterServices(this MauiAppBuilder builder)
    {
        var settingsManager = new SettingsManager();
        // Registering the existing instance means the container hands out the same object that
        // ConfigureLogger uses.
        builder.Services.AddSingleton<ISettingsManager>(settingsManager);

        var loggingConfigurationManager = new LoggingConfigurationManager();
        builder.Services.AddSingleton<ILoggingConfigurationManager>(loggingConfigurationManager);

        ConfigureLogger(settingsManager, loggingConfigurationManager, builder);
        builder.Services.AddSingleton<ILocalizationHelper, LocalizationHelper>();
        builder.Services.AddSingleton<ILoginFormManager, LoginFormManager>();
        builder.Services.AddSingleton<ICallaTixController, CallaTixController>();
        // These are two separate singleton registrations, so IMessageBoxManager and
        // IApplicationWindowsManager each resolve to their own ApplicationWindowsManager object.
        builder.Services.AddSingleton<IMessageBoxManager, ApplicationWindowsManager>();
        builder.Services.AddSingleton<IApplicationWindowsManager, ApplicationWindowsManager>();
        builder.Services.AddSingleton<ITrayIconManager, TrayIconManager>();
        builder.Services.AddTransient<IPlatformWindowWrapper, PlatformWindowWrapper>();
        builder.Services.AddTransient<IPlatformDropdownMenuManager, PlatformDropdownMenuManager>();
        builder.Services.AddTransient<IPlatformEntryManager, PlatformEntryManager>();
        // The open generic registration gives a new ValidatableObject<T> for each closed
        // IValidatableObject<T> requested.
        builder.Services.AddTransient(typeof(IValidatableObject<>), typeof(ValidatableObject<>));
        builder.Services.AddTransient(typeof(ProxyHostValidationRule));
        builder.Services.AddTransient(typeof(ProxyPortValidationRule));
        // Views and view models are transient, so each resolution creates a new instance.
        builder.Services.AddTransient<AboutView>();
        builder.Services.AddTransient<AboutViewModel>();
        builder.Services.AddTransient<LoginWithEmbeddedBrowserView>();
        builder.Services.AddTransient<LoginWithEmbeddedBrowserViewModel>();
        builder.Services.AddTransient<LoginWithDefaultBrowserView>();
        builder.Services.AddTransient<LoginWithDefaultBrowserViewModel>();
        builder.Services.AddTransient<ServerSettingsView>();
        builder.Services.AddTransient<ServerSettingsViewModel>();
        builder.Services.AddTransient<SettingsView>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<SuspendLoginConfirmationView>();
        builder.Services.AddTransient<SuspendLoginConfirmationViewModel>();
        builder.Services.AddTransient<MainView>();
        // Window is also transient, so each resolution gives a new window.
        builder.Services.AddTransient<Window>();

        return builder;
    }
}
