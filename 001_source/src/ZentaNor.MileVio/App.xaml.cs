/*
 * Runs a tray-icon desktop app whose main window is hidden as soon as it gets a platform handler,
 * so the tray menu is the main way in. All services come in through the constructor from the
 * container. OnStart first wires the tray menu events and shows a logged-out state, then starts
 * the server and a background login. Login-state events from the controller flow back into the
 * tray icon. CleanUp undoes the tray subscriptions and disposes the tray manager.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.UI;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.ServerHost;
using TextResources = ZentaNor.MileVio.Client.Resources.Texts.Resources;

namespace ZentaNor.MileVio.Client;

/// <summary>
/// Partial class <see cref="App"/>.
/// </summary>
public partial class App
{
    /// <summary>
    /// Help url
    /// </summary>
    private const string helpURL = "https://help.example/helpRedirect.aspx?topic=milevio";

    private readonly IServiceProvider serviceProvider;

    private readonly ISettingsManager settingsManager;

    private readonly IApplicationWindowsManager applicationWindowsManager;

    private readonly IMessageBoxManager messageBoxManager;

    private readonly ILoginFormManager loginFormManager;

    private readonly ITrayIconManager trayIconManager;

    private readonly ICallaTixController callaTixController;

    /// <summary>
    /// Initializes a new instance of the <see cref="App"/> class.
    /// </summary>
    public App(
        IServiceProvider serviceProvider,
        ISettingsManager settingsManager,
        IApplicationWindowsManager applicationWindowsManager,
        IMessageBoxManager messageBoxManager,
        ILoginFormManager loginFormManager,
        ILocalizationHelper localizationHelper,
        ITrayIconManager trayIconManager,
        ICallaTixController callaTixController)
    {
        this.serviceProvider = serviceProvider;
        this.settingsManager = settingsManager;
        this.applicationWindowsManager = applicationWindowsManager;
        this.messageBoxManager = messageBoxManager;
        this.loginFormManager = loginFormManager;
        this.trayIconManager = trayIconManager;
        this.callaTixController = callaTixController;

        // Text resources are loaded before InitializeComponent and before MainView is resolved.
        localizationHelper.IntializeResources();

        this.InitializeComponent();

        // MainView is registered as transient, so this page is a fresh instance owned only by the
        // app.
        this.MainPage = serviceProvider.GetService<MainView>();

        var logger = serviceProvider.GetService<ILogger<App>>();
        // Unhandled exceptions are only logged, at Information level; the `as` cast passes null
        // when the thrown object is not an Exception.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => logger.LogInformation(e.ExceptionObject as Exception, "Exception");
    }

    /// <summary>
    /// Called when the Start lifecycle event occurs.
    /// </summary>
    protected override void OnStart()
    {
        base.OnStart();

        // The tray goes first so its handlers and logged-out state exist before any login-state
        // change from the server arrives.
        this.InitializeTrayIcon();
        this.InitializeCallaTix();
    }

    /// <summary>
    /// Create UI window.
    /// </summary>
    /// <param name="activationState"> Current activation state.</param>
    protected override Window CreateWindow(IActivationState activationState)
    {
        var window = base.CreateWindow(activationState);
        // The hide logic waits for HandlerChanged because the window needs a platform handler
        // before it can be hidden.
        window.HandlerChanged += this.MauiMainWindowHandlerChanged;
        return window;
    }

    /// <summary>
    /// Allows to run logic before exit.
    /// </summary>
    protected override void CleanUp()
    {
        base.CleanUp();

        // These six unsubscriptions mirror the six subscriptions in InitializeTrayIcon and must
        // come before Dispose.
        this.trayIconManager.OnSettingsMenuItemClicked -= this.OnSettingsTrayMenuItemClicked;
        this.trayIconManager.OnHelpMenuItemClicked -= this.OnHelpTrayMenuItemClicked;
        this.trayIconManager.OnAboutMenuItemClicked -= this.OnAboutTrayMenuItemClicked;
        this.trayIconManager.OnLoginMenuItemClicked -= this.OnLoginTrayMenuItemClicked;
        this.trayIconManager.OnLogoutMenuItemClicked -= this.OnLogoutTrayMenuItemClicked;
        this.trayIconManager.OnExitMenuItemClicked -= this.OnExitTrayMenuItemClicked;

        this.trayIconManager.Dispose();
    }

    private void MauiMainWindowHandlerChanged(object sender, EventArgs e)
    {
        // The handler unsubscribes itself after the first run, so each window is hidden once and
        // later handler changes are ignored.
        if (sender is Window appMainWindow)
        {
            this.applicationWindowsManager.HideMauiAppMainWindow(appMainWindow);

            appMainWindow.HandlerChanged -= this.MauiMainWindowHandlerChanged;
        }
    }

    private void InitializeTrayIcon()
    {
        this.trayIconManager.OnSettingsMenuItemClicked += this.OnSettingsTrayMenuItemClicked;
        this.trayIconManager.OnHelpMenuItemClicked += this.OnHelpTrayMenuItemClicked;
        this.trayIconManager.OnAboutMenuItemClicked += this.OnAboutTrayMenuItemClicked;
        this.trayIconManager.OnLoginMenuItemClicked += this.OnLoginTrayMenuItemClicked;
        this.trayIconManager.OnLogoutMenuItemClicked += this.OnLogoutTrayMenuItemClicked;
        this.trayIconManager.OnExitMenuItemClicked += this.OnExitTrayMenuItemClicked;
        this.trayIconManager.InitializeTrayIcon();
        // The tray starts as not authenticated; ServerLoginStateChanged updates it later.
        this.trayIconManager.UpdateIsApplicationAuthenticatedState(isAuthenticated: false);
        this.trayIconManager.EnableTrayIconMenu();
    }

    private void InitializeCallaTix()
    {
        // The server is started before the handler is attached and before login begins.
        this.callaTixController.StartServer();
        this.callaTixController.LoginStateChanged += this.ServerLoginStateChanged;

        // Login runs on a thread-pool task that is not awaited, so OnStart returns without waiting
        // and a login failure is not observed here.
        Task.Run(() => this.callaTixController.LoginToZentaNor(allowLoginFormSuspending: false));
    }

    private void OnSettingsTrayMenuItemClicked(object sender, EventArgs e)
    {
        this.applicationWindowsManager.ShowWindow<SettingsView, SettingsViewModel>();
    }

    private void OnHelpTrayMenuItemClicked(object sender, EventArgs e)
    {
        // OpenAsync is not awaited, so a failure to open the help page does not reach this
        // handler.
        Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(helpURL);
    }

    private void OnAboutTrayMenuItemClicked(object sender, EventArgs e)
    {
        this.applicationWindowsManager.ShowWindow<AboutView, AboutViewModel>();
    }

    private void OnLoginTrayMenuItemClicked(object sender, EventArgs e)
    {
        Task.Run(() => this.callaTixController.LoginToZentaNor(allowLoginFormSuspending: false));
    }

    private void OnLogoutTrayMenuItemClicked(object sender, EventArgs e)
    {
        // Each key is a button caption mapped to its action; OK logs out and Cancel does nothing.
        // A collection initializer calls Add, so two equal captions would throw here.
        this.messageBoxManager.ShowMessageBox(
            TextResources.ZentaNorCaption,
            TextResources.LogoutConfirmationMessage,
            new Dictionary<string, Action>
            {
                { TextResources.OkButtonText, () => this.callaTixController.LogoutFromZentaNor() },
                { TextResources.CancelButtonText, () => { } },
            });
    }

    private void OnExitTrayMenuItemClicked(object sender, EventArgs e)
    {
        this.Quit();
    }

    private void ServerLoginStateChanged(object sender, bool loginState)
    {
        // The bool from the controller goes unchanged to the tray, which switches its
        // authenticated state.
        this.trayIconManager.UpdateIsApplicationAuthenticatedState(loginState);
    }
}
