/*
 * Runs a macOS status-bar app that signs a user in, keeps local document copies in check and
 * supplies macOS implementations for the callaTix delegates. The constructor builds a
 * SimpleInjector container and resolves the auth, user, settings and message services from it. It
 * then points every callaTix.Delegates entry it sets at a lambda or a static helper here. After
 * that it builds the menu, the hourly cleanup timer and the local server, configures logging, and
 * finally checks the stored login. Login state moves through the global event stream:
 * LogoutMessage runs Logout, ShowLoginMessage opens the login window, and LoginSync blocks until
 * LoginFinished arrives or its wait ends. Printing, email, file-open checks and extended
 * attributes work by running AppleScript or the command-line tools lsof, xattr and osascript.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using Foundation;
using AppKit;
using callaTix;
using callaTix.Models;
using Nancy;
using CoreFoundation;
using System.Security.Cryptography.X509Certificates;
using Serilog;
using Serilog.Events;
using Serilog.Core;
using Nancy.Hosting.Self;
using mileVioMacTray.Views;
using mileVioMacTray.Views.Common;
using mileVioMacTray.Login.Models;
using mileVioMacTray.Login.ConcreteClasses;
using ZentaNor.Login.Contracts.Interfaces.Events;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Infrastructure.Crypto;
using ZentaNor.Login.BusinessLogic;
using ZentaNor.Login.Infrastructure;
using ZentaNor.Login.Infrastructure.ContentFormatters;
using ZentaNor.Login.Infrastructure.Extensions;
using ZentaNor.Login.Infrastructure.Request;
using ZentaNor.Login.Infrastructure.WebResponseHandler;
using System.Reactive.Concurrency;
using SimpleInjector;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models.Messages;
using System.Reactive;
using mileVioMacTray.Login.Interfaces;
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.Request;
using System.Runtime.InteropServices;
using Security;

namespace mileVioMacTray
{
    /// <summary>
    /// The Register attribute exposes the class to the Objective-C runtime under the given name.
    /// BuildContextMenu sets this object as the menu's delegate, so AppKit calls MenuWillOpen on
    /// it.
    /// </summary>
    [Register("NSMainMenuDelegate")]
    public class mileVioTrayIcon : NSObject, INSMenuDelegate
    {
        /// <summary>
        /// Cached copies of the retention days and the echoing flag from user defaults. They are
        /// assigned only in InitializeContext, and EchoCleanup reads them on every run.
        /// </summary>
        private static int echoDays = 0;
        private static bool echoing = false;
        private Server mServer;
        NSStatusItem statusIcon;
        NSMenu menu;
        /// <summary>
        /// Held in a static field so the hourly timer keeps a live reference for the life of the
        /// process.
        /// </summary>
        private static System.Timers.Timer echoCleanupTimer;
        private static string HelpURL = "https://help.example/neWeb2/helpRedirect.aspx?topic=milevio";
        /// <summary>
        /// Static and replaced by each construction. RegisterTypes and the registration lambdas
        /// read this property, so it must be assigned before RegisterTypes runs.
        /// </summary>
        public static SimpleInjector.Container container { get; set; }

        private readonly IEventStream globalEvents;
        private readonly IAuthenticationAdapter authenticationAdapter;
        private readonly IUserAdapter userAdapter;
        private readonly IHostSettingsProvider hostSettingsProvider;
        private readonly IAuthenticationStorageAdapter authStorageAdapter;
        private readonly IShowMessage showMessageHelper;

        /// <summary>
        /// Suffix format for a name clash in CreateFile. It is appended to the name with no space,
        /// so "Memo" with ".docx" becomes "Memo(1).docx", then "Memo(2).docx".
        /// </summary>
        const string INDEX_PART = "({0})";
        /// <summary>
        /// The values become NSMenuItem tags. Only Login is set and looked up, by BuildContextMenu
        /// and MenuWillOpen.
        /// </summary>
        public enum MenuItems
        {
            Login = 10,
            Settings = 20,
            About = 30,
            Exit = 40
        }

        public mileVioTrayIcon()
        {
            // The static container is set first because RegisterTypes and the
            // IHostSettingsProvider factory call container.GetInstance through this property.
            container = new SimpleInjector.Container();
            // Register all the things
            RegisterTypes(this);

            // Every service here is registered as a singleton, so these fields hold the same
            // instances that the login windows and other resolved types receive.
            authenticationAdapter = container.GetInstance<IAuthenticationAdapter>();
            globalEvents = container.GetInstance<IEventStream>();
            userAdapter = container.GetInstance<IUserAdapter>();
            hostSettingsProvider = container.GetInstance<IHostSettingsProvider>();
            authStorageAdapter = container.GetInstance<IAuthenticationStorageAdapter>();
            showMessageHelper = container.GetInstance<IShowMessage>();

            IExceptionLogger exceptionLogger = container.GetInstance<IExceptionLogger>();
            // The two subscriptions let any code with the event stream trigger a logout or the
            // login window without a reference to this object. The exception logger is handed to
            // SubscribeSafe with each handler.
            globalEvents.Of<LogoutMessage>().SubscribeSafe(_ => Logout(), exceptionLogger);
            globalEvents.Of<ShowLoginMessage>().SubscribeSafe(_ => DisplayLoginController(), exceptionLogger);

            // This is written as true on every launch before InitializeLogging reads it. On the
            // very first launch InitializeLogging overwrites it with false, so that run logs at
            // Error. Later runs keep true and log at Debug.
            NSUserDefaults.StandardUserDefaults.SetBool(true, "supportLogging");
            // Fixed answers for the host application: no ndOffice, a session that is never locked,
            // and every user passes the login check.
            callaTix.Delegates.ndOfficeAvailable = new ndOfficeAvailable(() => false);
            callaTix.Delegates.IsSessionLocked = new IsSessionLocked(() => false);
            callaTix.Delegates.CheckMileVioLogin = new CheckMileVioLogin(user => true);
            callaTix.Delegates.GetCreatedTime = new GetCreatedTime(GetCreatedTime);
            callaTix.Delegates.WriteExtendedAttributes = new WriteExtendedAttributes(WriteExtendedAttributes);
            callaTix.Delegates.ShowErrorMessage = new ShowErrorMessage(errorMessage => 
            {
                showMessageHelper.DisplayError("ZentaNor", errorMessage);
            });
            // Retention days and the echoing flag come from user defaults on each call. A key that
            // was never set reads as 0 or false.
            callaTix.Delegates.EchoRetention = new EchoRetention(() =>
            {
                return (int)NSUserDefaults.StandardUserDefaults.IntForKey("echoDays");
            });
            callaTix.Delegates.Echoing = new Echoing(() =>
            {
                return NSUserDefaults.StandardUserDefaults.BoolForKey("echoing");
            });
            // Returns Library/mileVio under the documents folder and creates it on each call.
            // CreateDirectory does nothing when the folder already exists, so repeated calls
            // return the same path.
            callaTix.Delegates.GetFileStorageLocation = new GetFileStorageLocation(() =>
            {
                var documentsFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var milevioStorageFolder = Path.Combine(documentsFolder, "Library", "mileVio");
                Directory.CreateDirectory(milevioStorageFolder);
                return milevioStorageFolder;
            });
            // Both version delegates read CFBundleShortVersionString. The second adds the "mileVio
            // " prefix, and its ?. turns a missing key into just that prefix.
            callaTix.Delegates.Version = new callaTix.Version(() =>
            {
                return NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"].ToString();
            });
            callaTix.Delegates.MileVioVersionInfo = new callaTix.Version(() =>
            {
                return "mileVio " + NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"]?.ToString();
            });
            // The certificate file path is relative, so it resolves against the process's current
            // working directory.
            callaTix.Delegates.GetCert = new GetCert(() =>
            {
                return new X509Certificate2("./mileVio.pfx", "<certificate-password>");
            });
            callaTix.Delegates.PrintFile = new PrintFile(PrintFile);
            callaTix.Delegates.Email = new Email(Email);
            callaTix.Delegates.SelectForImport = new SelectForImport(SelectForImport);
            callaTix.Delegates.CreateFile = new CreateFile(CreateFile);
            callaTix.Delegates.GetFileTypes = new GetFileTypes(GetFileTypes);
            // One shared LoggingLevelSwitch. InitializeLogging binds the Serilog logger to it, and
            // LoggingLevelChanged moves its level at run time with no new logger.
            callaTix.Delegates.LoggingLevel = new LoggingLevelSwitch();
            callaTix.Delegates.IsOpen = new IsOpen(IsOpen);
            // Both ndOffice delegates throw InvalidOperationException on every call.
            callaTix.Delegates.GetNdOfficeUserName = new GetNdOfficeUserName(() =>
            {
                throw new InvalidOperationException("Currently we don't have ndOffice for Mac OS");
            });
            callaTix.Delegates.ShowInvalidNdOfficeUserErrorMessage = new ShowInvalidNdOfficeUserErrorMessage(() =>
            {
                throw new InvalidOperationException("Currently we don't have ndOffice for Mac OS");
            });

            // Reads the current host settings on each call, so a changed host gives the token for
            // that host's client id and secret.
            callaTix.Delegates.GetStoredAccessToken = new GetStoredAccessToken(() =>
            {
                var item = container.GetInstance<IHostSettingsProvider>().GetCurrentSettings();
                return authenticationAdapter.GetAccessToken(item.ClientId, item.ClientSecret);
            });

            // False forces a fresh sign-in: LogoutMessage, then a blocking LoginSync, then
            // whatever token the adapter holds. True first tries the refresh token and falls back
            // to the same sign-in only when no access token results. Any exception is logged and
            // yields an empty string.
            callaTix.Delegates.ShowLoginForm = new ShowLoginForm(tryObtainToken =>
            {
                string accessToken = string.Empty;
                try
                {
                    var item = container.GetInstance<IHostSettingsProvider>().GetCurrentSettings();
                    if (!tryObtainToken)
                    {
                        globalEvents.Push(new LogoutMessage());
                        // LoginSync's bool is ignored. When the wait ends without a login, the
                        // token read next is simply whatever remains stored.
                        LoginSync();
                        return authenticationAdapter.GetAccessToken(item.ClientId, item.ClientSecret);
                    }

                    authenticationAdapter.TryObtainTokenByRefreshToken(item.ClientId, item.ClientSecret);
                    accessToken = authenticationAdapter.GetAccessToken(item.ClientId, item.ClientSecret);
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        globalEvents.Push(new LogoutMessage());
                        LoginSync();
                        return authenticationAdapter.GetAccessToken(item.ClientId, item.ClientSecret);
                    }
                }
                catch (Exception exc)
                {
                    Log.Error("TryObtainTokenByRefreshToken error - " + exc.ToString());
                    return "";
                }
                return accessToken;
            });

            // InitializeLogging runs before CheckUserLogin on purpose. A version change makes it
            // call Logout, which clears the user data and tokens, so CheckUserLogin then pushes
            // ShowLoginMessage and the login window opens. Logging is configured only after
            // InitializeContext, so the first cleanup and the server start log through whatever
            // Log.Logger held before.
            InitializeContext();
            InitializeLogging();
            CheckUserLogin();
        }

        private void InitializeLogging()
        {
            string dirPath = callaTix.Delegates.GetFileStorageLocation();
            // First-launch block, guarded by its own flag so it runs once per user defaults
            // domain. It writes defaults of no echoing, no support logging and 7 retention days,
            // and registers the app as a login item.
            if (!NSUserDefaults.StandardUserDefaults.BoolForKey("mileVioHasBeenLaunched"))
            {
                NSUserDefaults.StandardUserDefaults.SetBool(true, "mileVioHasBeenLaunched");
                NSUserDefaults.StandardUserDefaults.SetBool(false, "echoing");
                NSUserDefaults.StandardUserDefaults.SetBool(false, "supportLogging");
                NSUserDefaults.StandardUserDefaults.SetInt(7, "echoDays");
                // The doubled braces in the format string become literal braces, giving the
                // AppleScript record {path:"...", hidden:false}.
                string invokeStartup = string.Format("-e 'tell application \"System Events\" to make login item at end with properties {{path:\"{0}\", hidden:false}}'", "/Applications/mileVio.app");
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    Arguments = invokeStartup,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // Blocks the constructor until osascript exits, so the login item is added before
                // startup continues.
                Process.Start(startInfo).WaitForExit();                
            }
            // The bundle value is an NSObject; the cast to NSString lets the implicit conversion
            // to string apply.
            string currentRun = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
            string previousRun = NSUserDefaults.StandardUserDefaults.StringForKey("VersionOfLastRun");
            // The level is set to Information before the logger is built so the "has started" line
            // is always written. Only afterwards is it lowered or raised to Debug or Error by the
            // support-logging flag.
            callaTix.Delegates.LoggingLevel.MinimumLevel = LogEventLevel.Information;
            // The file sink rolls to a new file at 10,000,000 bytes and keeps at most 31 files.
            // The doubled slash in the path resolves as a single separator on macOS.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(callaTix.Delegates.LoggingLevel)
                .WriteTo.File(
                dirPath + "//mileVioLog.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 10000000, // limit to 10mb
                rollOnFileSizeLimit: true,
               retainedFileCountLimit: 31)
                .CreateLogger();
            Log.Information("mileVio has started, version: " + currentRun);
            if (NSUserDefaults.StandardUserDefaults.BoolForKey("supportLogging"))
            {
                callaTix.Delegates.LoggingLevel.MinimumLevel = LogEventLevel.Debug;
            }
            else
            {
                callaTix.Delegates.LoggingLevel.MinimumLevel = LogEventLevel.Error;
            }


            // An empty value means no version was ever recorded, as on the first launch. Either
            // that or any different version signs the user out.
            if (string.IsNullOrEmpty(previousRun) || currentRun != previousRun)
            { // Upgraded from previous version, sign user out
                Log.Debug("Detected app upgrade to new version, will logut user");
                Logout();
            }
            // The current version is stored after the comparison so the next launch compares
            // against this run.
            NSUserDefaults.StandardUserDefaults.SetString(currentRun, "VersionOfLastRun");
        }
        /*Read user defaults values, start timer for hourly cleanup job, setup the context menu*/
        private void InitializeContext()
        {
            // These values are read once here. The hourly cleanup keeps using them until the next
            // launch.
            echoDays = callaTix.Delegates.EchoRetention();
            echoing = callaTix.Delegates.Echoing();
            // The interval is 3,600,000 ms, one hour. System.Timers.Timer raises Elapsed on a
            // thread-pool thread, so later cleanups run off the main thread.
            echoCleanupTimer = new System.Timers.Timer();
            echoCleanupTimer.Interval = 3600000;
            // Hook up the Elapsed event for the timer. 
            echoCleanupTimer.Elapsed += EchoCleanup;
            echoCleanupTimer.Enabled = true;
            // The first cleanup runs synchronously on the constructor's thread with null event
            // args, which EchoCleanup never reads.
            EchoCleanup(echoCleanupTimer, null); //trigger initial cleanup
            // The status item gets a fixed width of 30 points.
            statusIcon = NSStatusBar.SystemStatusBar.CreateStatusItem(30);
            statusIcon.Image = NSImage.ImageNamed("mileVioIcon");
            // The menu is created here so BuildContextMenu can fill it and later code can refer to
            // the same instance.
            menu = new NSMenu();
            BuildContextMenu(statusIcon);
            try
            {
                // A failed server start is logged as Fatal, but construction carries on, so the
                // tray app runs without the local server.
                mServer = new Server();
                mServer.StartServer();
            }
            catch (Exception e)
            {
                Log.Fatal(e, "The local server didn't start");
            }
        }

        /*Adds the context menus to the statusIcon*/
        private void BuildContextMenu(NSStatusItem item)
        {
            //Exit option
            NSMenuItem exitMenuOption = new NSMenuItem("Exit");
            exitMenuOption.Activated += ExitMenuOption_Activated;

            //Login option
            string loginTitle = "Logout";
            // Picks the item's initial title and handler from the current sign-in. MenuWillOpen
            // re-checks this every time the menu opens.
            string username = authenticationAdapter.GetAuthenticatedUserName();
            // The item starts as "Logout" and is replaced by a fresh "Login" item when no user is
            // signed in. The tag goes on whichever item survives, so MenuWillOpen can find it by
            // tag.
            NSMenuItem LoginMenuOption = new NSMenuItem(loginTitle);
            if (string.IsNullOrEmpty(username))
            {
                loginTitle = "Login";
                LoginMenuOption = new NSMenuItem(loginTitle);
                LoginMenuOption.Activated += LoginMenuOption_Activated;
            }
            else
            {
                LoginMenuOption.Activated += OnLogout;
            }
            LoginMenuOption.Tag = (nint)MenuItems.Login;

            //Settings option
            NSMenuItem SettingsMenuOption = new NSMenuItem("Settings");
            SettingsMenuOption.Activated += SettingsMenuOption_Activated;

            //Help option
            NSMenuItem HelpMenuOption = new NSMenuItem("Help");
            HelpMenuOption.Activated += Help_Activated;
            // Menu changes and the delegate assignment run on the main thread. The order is
            // Settings, Help, About, Login, a separator, then Exit.
            InvokeOnMainThread(() =>
            {
                //About option
                NSMenuItem AboutMenuOption = new NSMenuItem("About");
                AboutMenuOption.Activated += About_Activated;
                menu.AddItem(SettingsMenuOption);
                menu.AddItem(HelpMenuOption);
                menu.AddItem(AboutMenuOption);
                menu.AddItem(LoginMenuOption);
                menu.AddItem(NSMenuItem.SeparatorItem);
                menu.AddItem(exitMenuOption);
                // Setting the delegate routes the menuWillOpen: callback to MenuWillOpen.
                menu.Delegate = this;

                item.Menu = menu;
            });
        }

        private void About_Activated(object sender, EventArgs e)
        {
            // An About window that is already open is left as it is. A new controller is created
            // only when none exists.
            mileVioMacTray.Views.About currWindow = (About)CheckIfWindowExist<About>();
            if (currWindow == null)
            {
                var aboutController = new AboutController();
                aboutController.Window.Title = "ZentaNor mileVio";
                // Floating level keeps the window above normal windows. ReleasedWhenClosed frees
                // it on close, so the next check finds no window and builds a new one.
                aboutController.Window.Level = NSWindowLevel.Floating;
                aboutController.Window.ReleasedWhenClosed = true;
                aboutController.Window.Display();
            }
        }

        private void Help_Activated(object sender, EventArgs e)
        {
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(HelpURL));
        }

        private void StartServer_Activated(object sender, EventArgs e)
        {
            mServer.StartServer();
        }

        private void StopServer_Activated(object sender, EventArgs e)
        {
            mServer.StopServer();
        }

        /*Exits mileVio by Mac native terminate function */
        private void ExitMenuOption_Activated(object sender, EventArgs e)
        {
            Log.Debug("mileVio was closed");
            NSApplication.SharedApplication.Terminate(this);
        }
        // Login is clicked on the context menu
        private void LoginMenuOption_Activated(object sender, EventArgs e)
        {
            Log.Debug("Login was pressed");
            // The window is shown asynchronously on the main queue because AppKit windows must be
            // created there.
            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                DisplayLoginController();
            });
        }

        private void DisplayLoginController()
        {
            // The authorization method picks the window type used both for the existing-window
            // check and for the controller to create. This keeps the two choices consistent.
            var authorizationMethod = UserDefaultsManager.GetInstance().GetAuthorizationMethod();
            NSWindow currentWindow = authorizationMethod == AuthorizationMethod.BuiltInBrowser
                    ? (NSWindow)CheckIfWindowExist<LoginWindow>()
                    : (NSWindow)CheckIfWindowExist<Views.LoginWithDefaultBrowserWindow.LoginWithDefaultBrowserWindow>();

            if (currentWindow == null)
            {
                // The controller is resolved from the container, which creates its dependencies.
                // Its window is then shown floating and released on close, like the other windows.
                var loginController = authorizationMethod != AuthorizationMethod.BuiltInBrowser ?
                    container.GetInstance<Views.LoginWithDefaultBrowserWindow.LoginWithDefaultBrowserWindowController>() :
                    (NSWindowController)container.GetInstance<LoginWindowController>();

                loginController.Window.Level = NSWindowLevel.Floating;
                loginController.Window.ReleasedWhenClosed = true;
                loginController.Window.Display();
            }
        }

        // Settings is clicked on the context menu
        private void SettingsMenuOption_Activated(object sender, EventArgs e)
        {
            SettingsWindow currWindow = (SettingsWindow)CheckIfWindowExist<SettingsWindow>();
            if (currWindow == null)
            {
                // The settings controller gets this object, the event stream and the signed-in
                // user name, which may be empty.
                string userName = authenticationAdapter.GetAuthenticatedUserName();
                var controller = new SettingsWindowController(this, globalEvents, userName);
                controller.Window.Level = NSWindowLevel.Floating;
                controller.Window.ReleasedWhenClosed = true;
                controller.Window.Display();
            }
        }
        /*Checks if the window is already visible/open*/
        private object CheckIfWindowExist<T>() where T : NSWindow
        {
            NSWindow[] windows = NSApplication.SharedApplication.Windows;
            // SingleOrDefault returns null when no window of type T is open. It throws
            // InvalidOperationException if two or more are open.
            T currWindow = windows.OfType<T>().SingleOrDefault();
            if (currWindow != null)
            {
                return currWindow;
            }
            return null;
        }
        //Passes value from form controller to the logging level
        public void LoggingLevelChanged(LogEventLevel logLevel)
        {
            // Because the logger is ControlledBy this switch, the new minimum level applies to the
            // next log call with no rebuild.
            callaTix.Delegates.LoggingLevel.MinimumLevel = logLevel;
        }
        //Logout menu option handler
        private void OnLogout(object sender, EventArgs e)
        {
            // Asks for confirmation and passes Logout as the action tied to the message.
            showMessageHelper.DisplayMessage("ZentaNor", "Are you sure you want to log out?", Logout);
        }

        /// <summary>
        /// The lock object serializes LoginSync calls. loginResult is the flag that the
        /// LoginFinished listener sets.
        /// </summary>
        private object loginLockObject = new object();
        private bool loginResult = false;

        public bool LoginSync()
        {
            // Only one caller at a time can wait for a login. Each resets the flag before showing
            // the window.
            lock (loginLockObject)
            {
                loginResult = false;
                try
                {
                    var exceptionLogger = container.GetInstance<IExceptionLogger>();
                    // Subscribes a listener that flips loginResult when LoginFinished is pushed.
                    // The window is then dispatched asynchronously to the main queue.
                    globalEvents.Of<LoginFinished>().SubscribeSafe(_ => loginResultListener(), exceptionLogger);
                    DispatchQueue.MainQueue.DispatchAsync(() =>
                    {
                        DisplayLoginController();
                    });
                    // Waits up to 60,000 ms for loginResult to become true. Any exception in these
                    // steps makes LoginSync return false.
                    Waiter.For(() => loginResult, 60000, "Timeout exceeded.");
                }
                catch
                {
                    return false;
                }
            }
            return loginResult;
        }

        private void loginResultListener()
        {
            loginResult = true;
        }

        private void Logout()
        {
            // The tokens are revoked with the current host's client id, secret and name while they
            // are still stored. Only then are tokens, user data and the stored user name cleared.
            var currentHostInfo = hostSettingsProvider.GetCurrentSettings();
            authenticationAdapter.TryRevokeAccessAndRefreshToken(currentHostInfo.ClientId, currentHostInfo.ClientSecret,
                currentHostInfo.Name);

            authStorageAdapter.SaveTokens(null);
            userAdapter.SaveCurrentUserData(null);
            callaTix.HelperFunctions.StoreUserName(string.Empty);
        }

        private void CheckUserLogin()
        {
            // A login is shown when there is no stored user info or no refresh token. Otherwise
            // the stored refresh token is used to get a new access token without showing any
            // window.
            if (!userAdapter.GetCurrentUserInfo().HasResult || string.IsNullOrEmpty(authenticationAdapter.GetRefreshToken()))
            {
                globalEvents.Push(new ShowLoginMessage());
            }
            else
            {
                var currentHostInfo = container.GetInstance<IHostSettingsProvider>().GetCurrentSettings();
                authenticationAdapter.TryObtainTokenByRefreshToken(currentHostInfo.ClientId, currentHostInfo.ClientSecret);
            }
        }

        /* Hourly process to determine if any files are over the set number of days
         * and should be deleted locally.*/
        private void EchoCleanup(Object source, ElapsedEventArgs e)
        {
            Log.Debug("Echo Cleanup has begun");
            // Works on a copy of each list. Every document is first added to updatedList, and
            // entries are removed from the copy while the original is enumerated.
            ConcurrentDictionary<string, LocalDocumentList> docLists = LocalDocumentList.getAllLists();
            foreach (KeyValuePair<string, LocalDocumentList> entry in docLists)
            {
                LocalDocumentList list = entry.Value;
                LocalDocumentList updatedList = new LocalDocumentList(list.Host, list.User);
                foreach (KeyValuePair<string, LocalDocument> docEntry in list.Documents)
                {
                    updatedList.Documents.TryAdd(docEntry.Key, docEntry.Value);
                }
                foreach (KeyValuePair<string, LocalDocument> docEntry in list.Documents)
                {
                    LocalDocument doc = docEntry.Value;
                    if (File.Exists(doc.Location))
                    {
                        // The deadline is the file's last write time plus echoDays. With echoDays
                        // 7, a file last written 8 days ago is past it and one written 6 days ago
                        // is not.
                        DateTime lastAccess = File.GetLastWriteTimeUtc(doc.Location);
                        lastAccess = lastAccess.AddDays(echoDays);
                        // Deletion needs the deadline passed, server info present, the document
                        // echoed, echoing on and a positive retention. A DLP-prohibited document
                        // qualifies whatever those say.
                        if ((DateTime.UtcNow > lastAccess && doc.Info != null && doc.Echoed && echoing && echoDays > 0) || doc.DLPProhibited)
                        {
                            if (DocumentHasUnsavedChanges(doc))
                            {
                                Log.Debug("{document} is eligible for deletion, but has unsaved changes.", doc.Location);
                            }
                            else
                            {
                                try
                                {
                                    // Files reported open are skipped without a log line and are
                                    // checked again on the next hourly run.
                                    if (!IsOpen(doc.Location))
                                    {
                                        // Attributes are reset to Normal before deleting so a
                                        // read-only flag does not block File.Delete.
                                        File.SetAttributes(doc.Location, FileAttributes.Normal);
                                        File.Delete(doc.Location);
                                        // The entry is removed by a key rebuilt from EnvId, DocNum
                                        // and Version, so it matches only if the list was keyed
                                        // the same way.
                                        updatedList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(doc.EnvId, doc.DocNum, doc.Version), out _);
                                        Log.Debug("Echo cleanup for {document} succeeded", doc.Location);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Log.Error(exc, "Attempt to echo cleanup " +
                                        doc.Location + " failed");
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // A listed document whose file no longer exists is dropped from the
                            // list.
                            updatedList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(doc.EnvId, doc.DocNum, doc.Version), out _);
                            Log.Debug("{document} was in the local doc list, but not on the machine.", doc.Location);
                        }
                        catch (Exception exc)
                        {
                            Log.Error(exc, "Attempt to echo cleanup " + doc.Location + " failed");
                        }
                    }
                }
                // updatedList only ever loses entries, so a different count means something was
                // removed. The list is then replaced and saved; otherwise nothing is written.
                if (!updatedList.Documents.Count.Equals(list.Documents.Count))
                {
                    list = updatedList;
                    LocalDocumentList.SetLocalDocumentList(list.Host, list.User, updatedList);
                    LocalDocumentList.Save();
                }
            }
        }

        private bool DocumentHasUnsavedChanges(LocalDocument doc)
        {
            try
            {
                // Compares on-disk modification time, creation time and the server's modified time
                // to decide whether local edits would be lost.
                DateTime fileModTime = File.GetLastWriteTimeUtc(doc.Location);
                DateTime fileCreationTime = GetCreatedTime(doc.Location);
                DateTime infoModTime = doc.Info.Attributes.Modified;
                bool unsavedChanges = false;
                // Both times are compared at whole-second precision. A file created at 12:00:00.2
                // and modified at 12:00:00.9 counts as never saved.
                string modString = fileModTime.ToString("yyyy-MM-dd HH:mm:ss");
                string createdString = fileCreationTime.ToString("yyyy-MM-dd HH:mm:ss");
                /*If the file creation time and the last modified time are the same, then
                 * the file has not been saved or changed since downloaded, thus there
                 * can be no unsaved progress.  If they are not the same, then we check
                 * to make sure the LastModifedTime on disk is more recent that what
                 * the server believes.  If so, there is unsaved progress.*/
                if (!createdString.Equals(modString) && fileModTime > infoModTime)
                {
                    unsavedChanges = true;
                }
                return unsavedChanges;
            }
            catch (Exception exc)
            {
                Log.Error("Failed to determine if file needs upload. Exeption:" + exc.ToString());
                // Any failure, including a null doc.Info, returns false. EchoCleanup then treats
                // the file as having no unsaved changes.
                return false;
            }
        }

        private static DateTime GetCreatedTime(string filePath)
        {
            NSFileManager fm = NSFileManager.DefaultManager;
            // Reads the file's creation date through NSFileManager and converts the NSDate
            // explicitly to DateTime. The callaTix GetCreatedTime delegate also uses this.
            NSFileAttributes attrs = fm.GetAttributes(filePath);
            NSDate creationDate = attrs.CreationDate;
            return (DateTime)creationDate;
        }

        public static object PrintFile(string filepath, int copies, string batch)
        {
            NSWorkspace work = new NSWorkspace();
            // The false flag marks the URL as a file rather than a directory.
            NSUrl urlPath = new NSUrl(filepath, false);
            NSDictionary conf = new NSDictionary();
            NSError er = new NSError();
            int currCopy = 0;
            // One print request per copy, so copies of 3 makes three OpenURL calls. Zero or fewer
            // copies skip the loop and still report success.
            while (currCopy < copies)
            {
                try
                {
                    // InvokeOnMainThread waits for the block to finish, so er is set before it is
                    // checked just below.
                    AppKit.NSApplication.SharedApplication.InvokeOnMainThread(delegate
                    {
                        work.OpenURL(urlPath, NSWorkspaceLaunchOptions.Print, conf, out er);
                    });
                    if (er != null)
                    {
                        // Returns on the first error with its localized description. Copies
                        // already sent are not undone.
                        return new { success = false, message = er.LocalizedDescription };
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc, filepath + " failed to print.");                
                    return new { success = false, message = exc.Message };
                }
                currCopy++;
            }
            Log.Debug("{filepath} was successfully printed", filepath);
            return new { success = true };
        }

        // Passes in the list of emailattachments generated by mileVio, addresses for the email
        // the email subject, and message of the email
        public object Email(List<EmailAttachment> documents, string addresses, string subject, string html, string plainText)
        {
            // The raw subject and plain text are kept for the mailto link, which needs URL
            // escaping rather than AppleScript escaping. null becomes an empty string.
            string mailtoSubject = subject ?? "", mailtoText = plainText ?? ""; // unescaped, for the mailto link
            if (!string.IsNullOrWhiteSpace(subject))
            {
                // The subject and bodies are escaped for use inside AppleScript double-quoted
                // strings before generateAppleScriptEmail embeds them.
                subject = EscapeQuoted(subject);
            }
            if (!string.IsNullOrWhiteSpace(html))
            {
                html = EscapeQuoted(html);
            }

            if (!string.IsNullOrWhiteSpace(plainText))
            {
                plainText = EscapeQuoted(plainText);
            }

            NSUrl url = new NSUrl("mailto:");
            // Finds the default mailto handler and asks AppleScript for its version. Its path
            // decides which script variant to build.
            NSUrl appUrl = NSWorkspace.SharedWorkspace.UrlForApplication(url);
            NSAppleScript versionScript = new NSAppleScript("version of app \"" + appUrl.RelativePath + "\"");
            NSDictionary notice = new NSDictionary();
            NSAppleEventDescriptor outcome = versionScript.ExecuteAndReturnError(out notice);
            string appPath = appUrl.RelativePath;
            // The initial value is replaced by the out value of ExecuteAndReturnError, which is
            // null when the script ran without error. In the default-app branch the method returns
            // before it is checked.
            NSDictionary error = new NSDictionary();
            if (appPath.ToLowerInvariant().Contains("outlook"))
            { // Outlook is the email app being used
                Log.Debug("Outlook is being used to send an email");
                // Need to stop using plaintext with global object security true
                // Current fix will use html insted of text to generate msg
                double outlookVersion = getOutlookVersion(outcome);
                // getOutlookVersion turns "16.78" into 16. Versions above 15 get the HTML body and
                // older ones get the plain text.
                if (outlookVersion > 15d)
                {
                    NSAppleScript script = new NSAppleScript(generateAppleScriptEmail(appPath, documents, addresses, subject, html));
                    script.ExecuteAndReturnError(out error);
                }
                else
                {
                    NSAppleScript script = new NSAppleScript(generateAppleScriptEmail(appPath, documents, addresses, subject, plainText));
                    script.ExecuteAndReturnError(out error);
                }          
            }
            else if (appPath.Contains("Mail.app"))
            { // Mail.app is the email app being used
                Log.Debug("Mail is being used to send an email");
                NSAppleScript script = new NSAppleScript(generateAppleScriptEmail(appPath, documents, addresses, subject, plainText));
                script.ExecuteAndReturnError(out error);
            }
            else
            { // No supported app detected, go to default app, no attachment support
                // The mailto fallback cannot carry attachments, so it is used only when there are
                // no documents. Otherwise success is false.
                if (documents == null)
                {
                    Log.Debug("Outlook/Mail are not the default Email app, sending through default app");

                    // Addresses use EscapeUriString, which keeps separators, while subject and
                    // body use EscapeDataString, which encodes every reserved character.
                    string emailString = "mailto:" + Uri.EscapeUriString(addresses) + "?subject=" + Uri.EscapeDataString(mailtoSubject) + "&body=" + Uri.EscapeDataString(mailtoText);
                    NSUrl defaultUrl = NSUrl.FromString(emailString);
                    NSWorkspace.SharedWorkspace.OpenUrl(defaultUrl);
                    return new { success = true };
                }
                Log.Debug("Outlook/Mail are not the default Email app.  Attachments are not supported through users default app");
                return new { success = false };
            }
            if (error != null)
            {
                Log.Error("An error occured while emailing with exception: {errors}", error.ToString());
                return new { success = false, message = error.ToString() };
            }
            Log.Debug("Email succeeded");
            return new { success = true };
        }

        private string generateAppleScriptEmail(string appPath, List<EmailAttachment> documents, string addresses,
            string subject, string body)
        {
            Log.Debug("Generating AppleScript Email");
            // Builds one tell block for the chosen app, with recipients, attachments and body, and
            // ends by activating the app.
            string msg = "tell application \"" + appPath + "\"\n";
            if (appPath.ToLower().Contains("outlook"))
            {
                // The subject and body are embedded as given; Email has already escaped them. The
                // content string starts with a space.
                msg += "set msg to make new outgoing message with properties {subject:\"" + subject + "\", content:\" " + body + "\"}\n"; //string for starting the email message, subject, and body
                // Addresses are split on ';' and empty pieces are skipped, so "a@x;b@y;" gives two
                // recipients.
                string[] emails = addresses.Split(';'); //split the addresses by ;
                foreach (string email in emails)
                {
                    if (email != "")
                    {
                        msg += "tell msg to make new to recipient at end of every to recipient with properties {email address:{address:\"" + EscapeQuoted(email) + "\"}}\n"; //add each email to the message string
                    }
                }

                NSFileManager fileManager = new NSFileManager();
                // The first display component of the storage folder forms the start of the
                // colon-separated path that "as alias" expects.
                string[] fullPaths = fileManager.ComponentsToDisplay(callaTix.Delegates.GetFileStorageLocation());
                foreach (EmailAttachment emailAttachment in documents ?? new List<EmailAttachment>()) //loop through each document and add it to the message string
                {
                    string directory = Path.GetDirectoryName(emailAttachment.Path);
                    string newFilePath = Path.Combine(directory, emailAttachment.DisplayName);
                    // The file is renamed to its display name, attached, then renamed back. These
                    // are script commands, so all of it happens in that order when the script
                    // runs.
                    msg += GenerateRenameFileScript(emailAttachment.Path, newFilePath); // rename the file and add a tell system events commands to the msg 
                    string path = fullPaths[0] + ":" + newFilePath;
                    // Slashes become colons to turn the POSIX path into the colon-separated form.
                    path = path.Replace("/", ":");
                    msg += "tell msg to make new attachment with properties {file:\"" + EscapeQuoted(path) + "\" as alias}\n";
                    msg += GenerateRenameFileScript(newFilePath, emailAttachment.Path); // rename the file back to the original and add a tell system events commands to the msg 
                }

                msg += "open msg\n";
            }
            else if (appPath.Contains("Mail.app"))
            {
                NSFileManager fileManager = new NSFileManager();
                string[] fullPaths = fileManager.ComponentsToDisplay(callaTix.Delegates.GetFileStorageLocation());
                // This variant sets visible:true on the message instead of ending with "open msg",
                // and attaches with the "file name" property.
                msg += "set msg to make new outgoing message with properties {subject:\"" + subject + "\", content:\" " + body + "\", visible:true}\n";
                foreach (string email in addresses.Split(';')) //add each email to the message string
                {
                    if (email != "")
                    {
                        msg += "tell msg to make new to recipient at end of every to recipient with properties {address:\"" + EscapeQuoted(email) + "\"}\n";
                    }
                }
                foreach (EmailAttachment emailAttachment in documents ?? new List<EmailAttachment>()) //loop through each document and add it to the message string
                {
                    string directory = Path.GetDirectoryName(emailAttachment.Path);
                    string newFilePath = Path.Combine(directory, emailAttachment.DisplayName);
                    msg += GenerateRenameFileScript(emailAttachment.Path, newFilePath); // rename the file and add a tell system events commands to the msg 
                    string path = fullPaths[0] + ":" + newFilePath;
                    path = path.Replace("/", ":");
                    msg += "tell msg to make new attachment with properties {file name:\"" + EscapeQuoted(path) + "\" as alias}\n";
                    msg += GenerateRenameFileScript(newFilePath, emailAttachment.Path); // rename the file back to the original and add a tell system events commands to the msg 
                }
            }

            msg += "activate\n";
            msg += "end tell";
            return msg;
        }

        /// <summary>
        /// Only the file name part of newPath is used, because System Events renames the file
        /// within its current folder.
        /// </summary>
        private string GenerateRenameFileScript(string oldPath, string newPath) // function to generate a rename document applescript command to be added to the message string
        {
            string msg = "tell application \"System Events\"\n";
            msg += "set name of file \"" + EscapeQuoted(oldPath) + "\" to \"" + EscapeQuoted(Path.GetFileName(newPath)) + "\"\n";
            msg += "end tell\n";
            return msg;
        }

        // Escapes backslashes and double quotes for use inside a double-quoted string
        private static string EscapeQuoted(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. a"b\c becomes a\"b\\c, and null stays null.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private double getOutlookVersion(NSAppleEventDescriptor eventDescriptor)
        {
            // A nonzero DoubleValue is used as is. Otherwise the part of StringValue before the
            // first '.' is parsed, so "16.78" gives 16.
            if (eventDescriptor.DoubleValue != 0)
            {
                return eventDescriptor.DoubleValue;
            }
            else
            {
                var parts = eventDescriptor.StringValue.Split(".");
                var version = parts.First();
                return Double.Parse(version);
            }
        }

        /*gets an os file prompt for opening local files*/
        public List<object> SelectForImport(bool selectFolder, bool jsonFormat)
        {
            List<object> filepaths = new List<object>();
            try
            {
                // The open panel runs modally on the main thread, and InvokeOnMainThread waits for
                // it, so filepaths is filled before it is returned.
                AppKit.NSApplication.SharedApplication.InvokeOnMainThread(delegate
                {
                    NSOpenPanel openPanel = new NSOpenPanel() { AllowsMultipleSelection = true };
                    // URLs with a prohibited extension are shown disabled and cannot be selected.
                    openPanel.ShouldEnableUrl = delegate (NSSavePanel panel, NSUrl url)
                    {
                        return !HelperFunctions.EndsInProhibitedExtension(url.AbsoluteString);
                    };
                    // When selectFolder is true, folders can be chosen and created in the panel.
                    openPanel.CanChooseDirectories = selectFolder;
                    openPanel.CanCreateDirectories = selectFolder;
                    // RunModal returns 1 for OK. A cancelled panel returns the empty list, while
                    // an exception returns null.
                    if (openPanel.RunModal() == 1)
                    {
                        Log.Debug("The OpenFileDialog was closed with documents selected");
                        foreach (NSUrl url in openPanel.Urls)
                        {
                            // jsonFormat adds anonymous objects holding path and fileSize in
                            // bytes. Otherwise only the path strings are added.
                            if (jsonFormat)
                            {
                                string path = url.Path.ToString();
                                FileInfo fi = new FileInfo(path);                                                              
                                filepaths.Add(new { path, fileSize = fi.Length });
                            }
                            else
                            {
                                filepaths.Add(url.Path);
                            }
                        }
                        Log.Debug("Generated array with urls for the files");
                    }
                });
                return filepaths;
            }
            catch (Exception exc)
            {
                Log.Error(exc, "An error occured while selecting documents for import.");
                return null;
            }
        }

        // called to generate new documents
        public string CreateFile(string ext, string name, string user, string apiHost)
        {
            // Uses the first file in ./Templates/ whose name ends with the extension, relative to
            // the working directory, as the new file's content.
            string[] templates = Directory.GetFiles("./Templates/", "*" + ext);
            NSFileManager file = new NSFileManager();
            NSUrl url = new NSUrl(templates[0], false);
            NSData data = NSData.FromUrl(url);
            NSFileAttributes attributes = new NSFileAttributes();
            // New files go under storage location/apiHost/user, and the folder is created when
            // missing.
            string filepath = callaTix.Delegates.GetFileStorageLocation() + "/" + apiHost + "/" + user;
            Directory.CreateDirectory(filepath);
            string filename = filepath + "/" + name + ext;
            if (File.Exists(filename)) //if the file exists, name file name (1).ext
            {
                int i = 1;
                string NewName;
                // Counts up from 1 until a free name is found.
                while (true)
                {
                    NewName = name + string.Format(INDEX_PART, i) + ext;
                    filename = filepath + "/" + NewName;
                    if (!File.Exists(filename))
                    {
                        break;
                    }
                    i++;
                }
            }
            try
            {
                // Returns the path only when NSFileManager reports it created the file. A false
                // result or an exception returns null.
                if (file.CreateFile(filename, data, attributes) == true)
                {
                    return filename;
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Failed to create file " + name + ".");
            }
            return null;
        }

        public static IEnumerable<Tuple<string, string>> GetFileTypes()
        {
            // Six fixed pairs, each an extension and a type name, returned in this order on every
            // call.
            var fileTypes = new List<Tuple<string, string>>();
            fileTypes.Add(new Tuple<string, string>(".docx", "Word.Document"));
            fileTypes.Add(new Tuple<string, string>(".xlsx", "Excel.Sheet"));
            fileTypes.Add(new Tuple<string, string>(".pptx", "PowerPoint.Show"));
            fileTypes.Add(new Tuple<string, string>(".txt", "txtfile"));
            fileTypes.Add(new Tuple<string, string>(".pages", "Pages Publication"));
            fileTypes.Add(new Tuple<string, string>(".rtf", "Rich Text Document"));

            Log.Debug("FileTypes call finished with {types} types of files", fileTypes.Count);
            return fileTypes;
        }

        public static bool IsOpen(string filePath)
        {
            try
            {
                Log.Debug("Starting IsOpen process for file {name}", Path.GetFileName(filePath));
                // lsof -c limits its listing to processes whose command names start with one of
                // the three prefixes.
                string argument = string.Format("-c Microsoft -c Adobe -c Preview");
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/sbin/lsof",
                    Arguments = argument,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                var process = Process.Start(startInfo);
                string output = "";
                // Standard output is read to the end before WaitForExit. Lines are joined with no
                // separator, and the check is a plain substring match on the path.
                while (!process.StandardOutput.EndOfStream)
                {
                    output += process.StandardOutput.ReadLine();
                }
                process.WaitForExit();
                process.Dispose();
                Log.Debug("Finished IsOpen process for file {name}", Path.GetFileName(filePath));
                if (output.Contains(filePath))
                {
                    return true;
                }
                return false;
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Failed to verify if " + filePath + " is open.");
                // Errors are logged and rethrown. In EchoCleanup that lands in its try and the
                // file is not deleted.
                throw exc;
            }
        }

        /*writes docId and ver to file attributes*/
        public static bool WriteExtendedAttributes(string filePath, string id, string version)
        {
            Log.Debug("Writing extended attributes to file:" + filePath);
            try
            {
                // The document id goes under the attribute "docId" and the version under "ver",
                // each written by its own xattr call.
                Dictionary<string, string> attributes = new Dictionary<string, string>
                {
                    { "docId", id },
                    { "ver", version }
                };
                WriteAttributeToFile(attributes, filePath);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Unable to write extended attributes to file: " + filePath + "."); ;
                // Any failure in either xattr run returns false; success returns true.
                return false;
            }
            return true;
        }
        //Write attribute to disk by calling tool xattr
        private static void WriteAttributeToFile(Dictionary<string, string> attributes, string filePath)
        {
            string argument;
            foreach (KeyValuePair<string, string> entry in attributes)
            {
                // Builds "-w key "value" "path"", with value and path escaped so embedded quotes
                // and backslashes survive the argument parsing.
                argument = "-w " + entry.Key + " \"" + EscapeQuoted(entry.Value) + "\" \"" + EscapeQuoted(filePath) + "\"";
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/xattr",
                    Arguments = argument,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                var process = Process.Start(startInfo);
                string output = "";
                // Output is drained before WaitForExit, and each attribute's process is disposed
                // before the next starts.
                while (!process.StandardOutput.EndOfStream)
                {
                    output += process.StandardOutput.ReadLine();
                }
                process.WaitForExit();
                process.Dispose();
            }
        }

        private static void RegisterTypes(mileVioTrayIcon mileVioTrayIcon)
        {
            // Everything is registered as a singleton, so each interface resolves to one shared
            // instance for the container's life.
            container.Register<IOAuthUtilities, OAuthUtilities>(Lifestyle.Singleton);
            container.Register<IOAuth, OAuth>(Lifestyle.Singleton);
            container.Register<IClientData, ZentaNor.Login.BusinessLogic.ClientData>(Lifestyle.Singleton);
            container.Register<IAuthenticationAdapter, AuthenticationAdapter>(Lifestyle.Singleton);
            container.Register<IAuthenticationStorageAdapter, AuthenticationStorageAdapter>(Lifestyle.Singleton);
            container.Register<IContentFormattersFactory, ContentFormattersFactory>(Lifestyle.Singleton);
            container.Register<IRequestBuilderFactory, RequestBuilderFactory>(Lifestyle.Singleton);
            container.Register<IEventStream, EventStream>(Lifestyle.Singleton);
            container.Register<IEnumerable<IWebResponseHandler>>(() => new List<IWebResponseHandler>(), Lifestyle.Singleton);
            container.Register<IOAuthClientProvider, OAuthClientProvider>(Lifestyle.Singleton);
            container.Register<IOAuthLocker, OAuthLocker>(Lifestyle.Singleton);
            container.Register<IUserAdapter, UserAdapter>(Lifestyle.Singleton);
            container.Register<BaseCryptographer>(() => CreateRefreshTokenCryptographer(), Lifestyle.Singleton);
            container.Register<IResourceContainer, ResourceContainer>(Lifestyle.Singleton);
            // The default Rx scheduler is registered as an existing instance, not built by the
            // container.
            container.RegisterInstance<IScheduler>(Scheduler.Default);
            container.Register<IAssemblyVersionProvider, ZentaNor.Login.Infrastructure.AssemblyVersionProvider>(Lifestyle.Singleton);
            container.Register<IAppDisplayVersionProvider, AppDisplayVersionProvider>(Lifestyle.Singleton);
            container.Register<IUserAgentProvider, MileVioUserAgentProvider>(Lifestyle.Singleton);
            container.Register<IHostSettings, mileVioMacTray.Login.ConcreteClasses.HostSettings>(Lifestyle.Singleton);
            container.Register<IProxySettings, mileVioMacTray.Login.ConcreteClasses.ProxySettings>(Lifestyle.Singleton);
            // The host settings provider is built by a factory that pulls its settings from the
            // container and adds the current host info collection.
            container.Register<IHostSettingsProvider>(
                () =>
                    new HostSettingsProvider(container.GetInstance<IHostSettings>(),
                        container.GetInstance<IProxySettings>(),
                        HostInfoCollectionProvider.CurrentHostInfoCollection()), Lifestyle.Singleton);
            container.Register<ILoginSettings, LoginSettings>(Lifestyle.Singleton);
            container.Register<IAppInfoProvider, AppInfoProvider>(Lifestyle.Singleton);
            container.Register<IProtectedSaver, ProtectedSaver>(Lifestyle.Singleton);

            container.Register<IMileVioStorageProvider, MileVioStorageProvider>(Lifestyle.Singleton);
            container.Register<IMileVioStorage, MileVioStorage>(Lifestyle.Singleton);
            container.Register<IExceptionLogger, ExceptionLogger>(Lifestyle.Singleton);
            container.Register<IShowMessage, ShowMessage>(Lifestyle.Singleton);

            // Verify builds and checks every registration and throws if any cannot be constructed,
            // so a bad registration fails the constructor right here.
            container.Verify();
        }

        private static RefreshTokenCryptographer CreateRefreshTokenCryptographer()
        {
            var cryptographer = new RefreshTokenCryptographer();
            // Seeds the cryptographer's entropy with the entry assembly's version string and the
            // OS user name.
            cryptographer.InitializeEntropyData(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), System.Environment.UserName);
            return cryptographer;
        }

        public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {
        }

        /// <summary>
        /// The Action attribute exports the menuWillOpen: selector so AppKit calls this just before
        /// the menu appears.
        /// </summary>
        [Action("menuWillOpen:")]
        public void MenuWillOpen(NSMenu menu)
        {
            // Finds the login item by the tag BuildContextMenu gave it.
            NSMenuItem LoginMenuOption = menu.ItemWithTag((int)MenuItems.Login);

            string username = authenticationAdapter.GetAuthenticatedUserName();
            if (string.IsNullOrEmpty(username))
            {
                LoginMenuOption.Title = "Login";
                // Removing both handlers before adding one keeps exactly one handler attached
                // however often the menu opens; removing a handler that was never added does
                // nothing.
                LoginMenuOption.Activated -= OnLogout;
                LoginMenuOption.Activated -= LoginMenuOption_Activated;
                LoginMenuOption.Activated += LoginMenuOption_Activated;
            }
            else
            {
                LoginMenuOption.Title = "Logout";
                LoginMenuOption.Activated -= LoginMenuOption_Activated;
                LoginMenuOption.Activated -= OnLogout;
                LoginMenuOption.Activated += OnLogout;
            }
        }
    }
}
