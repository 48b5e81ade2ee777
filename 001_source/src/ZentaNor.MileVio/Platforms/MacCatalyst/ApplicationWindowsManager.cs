/*
 * Shows MAUI windows, modal windows, popups and native NSAlert message boxes on Mac Catalyst, and
 * hides the MAUI app's own main window by reaching its host NSWindow through Objective-C messages.
 * Every UI step is queued onto the main thread. ShowWindow and ShowModal build the view model and
 * page from the service provider and hook their commands and window events. Each page registers
 * itself under its view model once shown and unregisters on close. ShowPopup finds its host page
 * in that registry, and each registry change switches the tray icon menu off while any window is
 * open and back on when none is.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Platforms.MacCatalyst.Helpers;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;
using ZentaNor.MileVio.Common.Platforms.MacCatalyst;
using ObjCRuntime;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Foundation;
using UIKit;
using Window = Microsoft.Maui.Controls.Window;

#pragma warning disable CA1416

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
    public class ApplicationWindowsManager : IApplicationWindowsManager, IMessageBoxManager
    {
        /// <summary>
        /// NSAlert's runModal returns 1000 for the first added button, 1001 for the second and so
        /// on, so subtracting this gives the zero-based button index.
        /// </summary>
        private const int AlertRunModalResultButtonsShift = 1000;
        private readonly IServiceProvider serviceProvider;
        private readonly ITrayIconManager trayIconManager;
        private readonly ILogger logger;
        /// <summary>
        /// Holds pages that have raised WindowShown and not yet WindowClosed, keyed by view model
        /// instance; Add throws if the same view model is registered twice without closing in
        /// between.
        /// </summary>
        private Dictionary<WindowBaseViewModel, WindowContentPage> applicationOpenedWindows;
        private object applicationOpenedWindowsLocker;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationWindowsManager" /> class.
        /// </summary>
        /// <param name="serviceProvider">DI service provider.</param>
        /// <param name="trayIconManager">Tray icon manager.</param>
        /// <param name="logger">Application logger.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="serviceProvider"/>, <paramref name="trayIconManager"/>
        /// or <paramref name="logger"/> is null.
        /// </exception>
        public ApplicationWindowsManager([NotNull] IServiceProvider serviceProvider, [NotNull] ITrayIconManager trayIconManager,
                                         [NotNull] ILogger logger)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.trayIconManager = trayIconManager ?? throw new ArgumentNullException(nameof(trayIconManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            applicationOpenedWindows = new Dictionary<WindowBaseViewModel, WindowContentPage>();
            applicationOpenedWindowsLocker = new object();
        }

        public void HideMauiAppMainWindow([NotNull] Window mainWindow)
        {
            // The UIWindow is read on the calling thread before the background loop starts, and
            // its handle is what the host window lookup is keyed on.
            var mauiAppMainwindow = mainWindow.Handler.PlatformView as UIWindow;
            // Polling runs on a pool thread so the caller is not blocked; each native call is
            // still marshalled to the main thread.
            Task.Run(() =>
            {
                var hNsApp = NsApplicationHelper.GetSharedApplicationDelegateHandle();
                bool isNsWindowFound = false;
                // Up to 200 tries 50 ms apart, about ten seconds in all, after which the loop ends
                // without hiding anything.
                var attempts = 200;
                while (!isNsWindowFound && attempts > 0)
                {
                    // Blocking on Result is fine here because this runs on a pool thread while the
                    // main thread performs the lookup; IntPtr.Zero means the host window does not
                    // exist yet.
                    var nsWindowHandle = MainThread.InvokeOnMainThreadAsync(() => NativeMethods.IntPtrObjcMsgSendIntPtr(hNsApp, Selector.GetHandle("_hostWindowForUIWindow:"), mauiAppMainwindow.Handle)).Result;
                    if (nsWindowHandle != IntPtr.Zero)
                    {
                        // The window is made fully transparent, non-opaque and shadowless before
                        // it is closed, in a separate main-thread call, and ExecuteSafe logs any
                        // failure instead of letting it escape on the main thread.
                        MainThread.InvokeOnMainThreadAsync(() => ExecuteSafe(() =>
                        {
                            NativeMethods.IntPtrObjcMsgSendNfloat(nsWindowHandle, Selector.GetHandle("setAlphaValue:"), 0);
                            NativeMethods.VoidObjcMsgSendBool(nsWindowHandle, Selector.GetHandle("setOpaque:"), false);
                            NativeMethods.VoidObjcMsgSendBool(nsWindowHandle, Selector.GetHandle("setHasShadow:"), false);
                        }));
                        
                        MainThread.InvokeOnMainThreadAsync(() => ExecuteSafe(() =>
                        {
                            NativeMethods.IntPtrObjcMsgSend(nsWindowHandle, Selector.GetHandle("_close:"));
                        }));
                        isNsWindowFound = true;
                    }
                    else
                    {
                        Thread.Sleep(50);
                        attempts--;
                    }
                }
            });
        }
        
        /// <summary>
        /// Each dictionary key becomes an alert button in enumeration order, and the action stored
        /// under the clicked key runs after the alert closes.
        /// </summary>
        public void ShowMessageBox(string title, string messageText, IDictionary<string, Action> messageButtons)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Allocates and initialises an NSAlert by raw messages; the using disposes the
                // managed wrapper when the delegate ends.
                using var alert = Runtime.GetNSObject<NSObject>(NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSAlert"), Selector.GetHandle("alloc")));
                NativeMethods.IntPtrObjcMsgSend(alert.Handle, Selector.GetHandle("init"));
                NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setMessageText:"), CoreFoundation.CFString.CreateNative(title));
                NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setInformativeText:"), CoreFoundation.CFString.CreateNative(messageText));
                
                var hImageAlloc = NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSImage"), Selector.GetHandle("alloc"));
                // The alert icon is loaded from the app bundle's Contents/Resources folder.
                var imagePath = Path.Combine(Foundation.NSBundle.MainBundle.BundlePath, "Contents", "Resources", "milevio_application_icon.png");
                NativeMethods.IntPtrObjcMsgSendIntPtr(hImageAlloc, Selector.GetHandle("initWithContentsOfFile:"), CoreFoundation.CFString.CreateNative(imagePath));
                NativeMethods.VoidObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setIcon:"), hImageAlloc);
                
                foreach (var button in messageButtons)
                {
                    NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("addButtonWithTitle:"), CoreFoundation.CFString.CreateNative(button.Key));
                }

                // runModal blocks the main thread until a button is clicked. Example: with buttons
                // "Yes" then "No", clicking "No" returns 1001, giving index 1, so the second
                // dictionary value runs.
                var modalResult = NativeMethods.IntObjcMsgSend(alert.Handle, Selector.GetHandle("runModal"));
                var shiftedModalButtonIndex = modalResult - AlertRunModalResultButtonsShift;
                // Return codes outside the added buttons' range run no action.
                if (shiftedModalButtonIndex >= 0 && shiftedModalButtonIndex < messageButtons.Count)
                {
                    messageButtons.Values.ToArray()[shiftedModalButtonIndex]!();
                }
            });
        }

        public void ShowMessageBox(string title, string messageText, MessageBoxType messageBoxType)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                using var alert = Runtime.GetNSObject<NSObject>(NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSAlert"), Selector.GetHandle("alloc")));
                NativeMethods.IntPtrObjcMsgSend(alert.Handle, Selector.GetHandle("init"));
                NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setMessageText:"), CoreFoundation.CFString.CreateNative(title).Handle);
                NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setInformativeText:"), CoreFoundation.CFString.CreateNative(messageText).Handle);
                // The enum value is passed unchanged as the NSAlert style; no buttons are added,
                // so the alert shows its default button.
                NativeMethods.IntPtrObjcMsgSendIntPtr(alert.Handle, Selector.GetHandle("setAlertStyle:"), (nint)messageBoxType);
                NativeMethods.IntObjcMsgSend(alert.Handle, Selector.GetHandle("runModal"));
            });
        }

        /// <summary>
        /// The view model is resolved and initialised before the page is resolved, then given close
        /// and activate commands bound to that page before being bound to it.
        /// </summary>
        public void ShowWindow<TView, TViewModel>(Action<TViewModel>? onViewClosed = null, Action<TViewModel>? initializeViewModelAction = null)
            where TView : WindowContentPage
            where TViewModel : WindowBaseViewModel
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var viewModelForShowing = serviceProvider.GetService<TViewModel>();
                initializeViewModelAction?.Invoke(viewModelForShowing);

                var view = serviceProvider.GetService<TView>();
                ConfigureWindowViewModel(viewModelForShowing, view);
                ConfigureWindowView(view, viewModelForShowing, () => onViewClosed?.Invoke(viewModelForShowing));

                // A new Window is resolved from the service provider for each call and opened
                // alongside any existing windows.
                var window = serviceProvider.GetService<Window>();
                window.Page = view;
                Application.Current.OpenWindow(window);
            });
        }

        /// <summary>
        /// Opens the window like ShowWindow. The returned task completes with the view model when
        /// the window's WindowClosed event fires, after onViewClosed has run. The caller is not
        /// blocked.
        /// </summary>
        public Task<TViewModel> ShowModal<TView, TViewModel>(Action<TViewModel>? onViewClosed = null, Action<TViewModel>? initializeViewModelAction = null)
            where TView : WindowContentPage
            where TViewModel : WindowBaseViewModel
        {
            var completionSource = new TaskCompletionSource<TViewModel>();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var viewModelForShowing = serviceProvider.GetService<TViewModel>();
                initializeViewModelAction?.Invoke(viewModelForShowing);

                var view = serviceProvider.GetService<TView>();
                ConfigureWindowViewModel(viewModelForShowing, view);
                ConfigureWindowView(view, viewModelForShowing, () => onViewClosed?.Invoke(viewModelForShowing), completionSource);

                var window = serviceProvider.GetService<Window>();
                window.Page = view;
                Application.Current.OpenWindow(window);
            });
            return completionSource.Task;
        }

        /// <summary>
        /// The host must be a registered window, meaning its page has already raised WindowShown;
        /// otherwise this throws at once, before anything is queued to the main thread.
        /// </summary>
        public Task<object?> ShowPopup<TPopup, TPopupViewModel>(WindowBaseViewModel hostViewModel) 
            where TPopup : Popup 
            where TPopupViewModel : PopupBaseViewModel
        {
            var hostContentPage = applicationOpenedWindows.GetValueOrDefault(hostViewModel);
            if (hostContentPage == null)
            {
                throw new InvalidOperationException("Unable to find host page for popup.");
            }

            return MainThread.InvokeOnMainThreadAsync(() =>
            {
                var viewForShowing = serviceProvider.GetService<TPopup>()!;
                var viewModelForShowing = serviceProvider.GetService<TPopupViewModel>()!;

                // The popup view model closes the popup through this command, and the command
                // argument becomes the result of the task returned from ShowPopupAsync.
                viewModelForShowing.ClosePopupCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object?>(commadArg =>
                    MainThread.BeginInvokeOnMainThread(() => viewForShowing.Close(commadArg)));
                viewForShowing.BindingContext = viewModelForShowing;
                
                // InvokeOnMainThreadAsync unwraps the inner task, so the caller awaits the popup's
                // close result rather than just its opening.
                return hostContentPage.ShowPopupAsync(viewForShowing);
            });
        }

        /// <summary>
        /// Registration is tied to WindowShown rather than creation, so a page appears in the
        /// registry only while actually shown.
        /// </summary>
        private void ConfigureWindowView<TViewModel>(WindowContentPage view, TViewModel viewModel, Action onViewClosed, TaskCompletionSource<TViewModel>? completionSource = null)
            where TViewModel : WindowBaseViewModel
        {
            view.BindingContext = viewModel;
            view.WindowShown += (_, _) =>
            {
                RegisterApplicationWindow(viewModel, view);
            };
            view.WindowClosed += (_, _) =>
            {
                // Close order: the caller's callback runs first, then any ShowModal task
                // completes, and only then is the window removed from the registry. TrySetResult
                // ignores a second close event.
                onViewClosed?.Invoke();
                completionSource?.TrySetResult(viewModel);
                UnregisterApplicationWindow(viewModel);
            };
        }

        private void ConfigureWindowViewModel(WindowBaseViewModel viewModel, WindowContentPage view)
        {
            // Both commands post to the main thread, so view models may execute them from any
            // thread.
            viewModel.CloseWindowCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                MainThread.BeginInvokeOnMainThread(view.PlatformWindowWrapper.CloseWindow));
            
            viewModel.ActivateWindowCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                MainThread.BeginInvokeOnMainThread(view.PlatformWindowWrapper.ActivateWindow));
        }

        private void RegisterApplicationWindow(WindowBaseViewModel windowViewModel, WindowContentPage windowPage)
        {
            // Registration and the tray icon update happen under one lock, so the tray state
            // matches the registry contents.
            lock (applicationOpenedWindowsLocker)
            {
                applicationOpenedWindows.Add(windowViewModel, windowPage);
                UpdateTrayIconState();
            }
        }

        private void UnregisterApplicationWindow(WindowBaseViewModel windowViewModel)
        {
            lock (applicationOpenedWindowsLocker)
            {
                applicationOpenedWindows.Remove(windowViewModel);
                UpdateTrayIconState();
            }
        }

        /// <summary>
        /// Enables or disables tray icon context menu.
        /// </summary>
        private void UpdateTrayIconState()
        {
            // Any open managed window disables the tray icon menu; only when the last one closes
            // is it enabled again.
            if (applicationOpenedWindows.Any())
            {
                trayIconManager.DisabeTrayIconMenu();
            }
            else
            {
                trayIconManager.EnableTrayIconMenu();
            }
        }

        /// <summary>
        /// Executes action and catches any exceptions.
        /// </summary>
        /// <param name="actionToExecute">Action to execute.</param>
        private void ExecuteSafe([NotNull] Action actionToExecute)
        {
            // Used for native calls posted to the main thread, where an exception would otherwise
            // surface unhandled there.
            try
            {
                actionToExecute();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Action to execute failed.");
            }
        }
    }
}

#pragma warning restore CA1416
