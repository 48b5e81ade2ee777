/*
 * Runs sign-in in the system browser with an ASWebAuthenticationSession, presented over a small
 * floating dialog. WindowDidLoad restores the open-automatically checkbox from user defaults and,
 * when it is on, starts the session right away; otherwise the Login button starts it. The session
 * callback checks the returned state parameter and calls the authentication adapter, then either
 * publishes a result event and closes the dialog, or shows an error and re-enables the button.
 * Closing the dialog by any route saves the checkbox and cancels a running session.
 */
using Foundation;
using AppKit;
using AuthenticationServices;
using CoreFoundation;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using System;
using mileVioMacTray.Login.ConcreteClasses;
using ZentaNor.Login.Contracts.Models.Messages;
using Nancy.Helpers;

namespace mileVioMacTray.Views.LoginWithDefaultBrowserWindow
{
    [Register("LoginWithDefaultBrowserWindowController")]
  public class LoginWithDefaultBrowserWindowController : NSWindowController, IASWebAuthenticationPresentationContextProviding {
    /// <summary>
    /// Query parameter read from the callback URL and compared with the configured state value.
    /// </summary>
    const string StateRequestParameter = "state";

    readonly IAuthenticationAdapter authenticationAdapter;
    IEventStream globalEvents;
    AuthenticationConfiguration authenticationConfiguration;
    /// <summary>
    /// The current session, replaced on each login attempt and cancelled, disposed and cleared when
    /// the window closes.
    /// </summary>
    ASWebAuthenticationSession webAuthenticationSession;

    /// <summary>
    /// Only stores dependencies; the window and outlets are not touched until WindowDidLoad.
    /// </summary>
    public LoginWithDefaultBrowserWindowController (IAuthenticationAdapter authenticationAdapter, IEventStream eventStream) : base ("LoginWithDefaultBrowserWindow") {
        this.authenticationAdapter = authenticationAdapter;
        this.globalEvents = eventStream;
        this.authenticationConfiguration = authenticationAdapter.GetAuthenticationConfiguration();
    }

    //strongly typed window accessor
    public new LoginWithDefaultBrowserWindow Window {
      get {
        return (LoginWithDefaultBrowserWindow)base.Window;
      }
    }

    public override void AwakeFromNib () {
      base.AwakeFromNib ();
    }

    public override void WindowDidLoad()
    {
        base.WindowDidLoad();
        Window.Level = NSWindowLevel.Floating;
        Window.WillClose += WindowWillClose;
        OpenBrowserAutomaticallyCheckBox.State = UserDefaultsManager.GetInstance().GetOpenBrowserAutomatically() ? NSCellStateValue.On : NSCellStateValue.Off;
        if (OpenBrowserAutomaticallyCheckBox.State == NSCellStateValue.On) {
           // Dispatched asynchronously so the session starts after WindowDidLoad has returned, not
           // while the window is still being set up.
           DispatchQueue.MainQueue.DispatchAsync(() => StartLoginingProcess());
        }
    }

      //This is actually called when the dialog is closed
      void WindowWillClose(object sender, EventArgs e)
      {
        // Runs on every close path, including success and Cancel, so the checkbox choice persists
        // and a session still waiting in the browser is cancelled.
        UserDefaultsManager.GetInstance().SetOpenBrowserAutomatically(OpenBrowserAutomaticallyCheckBox.State == NSCellStateValue.On);
        webAuthenticationSession?.Cancel();
        webAuthenticationSession?.Dispose();
        webAuthenticationSession = null;
      }

      /// <summary>
      /// Gives the browser session this dialog as the window to anchor its UI to.
      /// </summary>
      public NSWindow GetPresentationAnchor(ASWebAuthenticationSession session)
      {
        return Window;
      }

      /// <summary>
      /// Completion handler of the browser session; every UI step is dispatched to the main queue
      /// instead of being done inline.
      /// </summary>
      void AuthSessionCallback(NSUrl callbackUrl, NSError error)
      {
        // Any session error, including the user dismissing the browser, leads to the error state.
        if (error != null) {
          DispatchQueue.MainQueue.DispatchAsync(() => ShowLoginError());
          return;
        }

        // An existing authenticated user takes precedence, and AlreadyLoggedInMessage is published
        // without reading the callback URL.
        var authenticatedUserName = authenticationAdapter.GetAuthenticatedUserName();
        if (!string.IsNullOrEmpty(authenticatedUserName)) {
          DispatchQueue.MainQueue.DispatchAsync(() => PushLoginResultAndCloseDialog(new AlreadyLoggedInMessage()));
          return;
        }

        var receivedState = HttpUtility.ParseQueryString(callbackUrl.Query).Get(StateRequestParameter);
        var stateValue = authenticationConfiguration.StateValue;

        // Authenticate runs only when the state matches; a mismatch and a failed authentication
        // both show the error.
        if (string.Equals(stateValue, receivedState) && authenticationAdapter.Authenticate(callbackUrl)) {
          DispatchQueue.MainQueue.DispatchAsync(() => PushLoginResultAndCloseDialog(new LoginFinished()));
        } else {
          DispatchQueue.MainQueue.DispatchAsync(() => ShowLoginError());
        }
      }

      /// <summary>
      /// Closing here fires WindowWillClose, which saves the checkbox and disposes of the session.
      /// </summary>
      void PushLoginResultAndCloseDialog<TEvent>(TEvent loginResultEvent)
      {
        globalEvents.Push<TEvent>(loginResultEvent);
        Window.Close();
      }

      /// <summary>
      /// Reverses StartLoginingProcess so the user can retry: floating level again, failure text
      /// shown, button enabled, spinner hidden and stopped.
      /// </summary>
      void ShowLoginError()
      {
        Window.Level = NSWindowLevel.Floating;
        LoginAttemptFailedTextField.Hidden = false;
        LoginButton.Enabled = true;
        LoadingIndicatorOverlayView.Hidden = true;
        LoadingIndicator.StopAnimation(this);
      }

      void StartLoginingProcess ()
      {
          // Drops to normal level while the browser is in use; ShowLoginError raises it back to
          // floating.
          Window.Level = NSWindowLevel.Normal;
          LoginButton.Enabled = false;
          LoadingIndicatorOverlayView.Hidden = false;
          LoadingIndicator.StartAnimation(this);
          webAuthenticationSession = new ASWebAuthenticationSession(authenticationConfiguration.OAuthUriForDefaultSystemBrowser,
            new Uri(authenticationConfiguration.ValidRedirectUriForDefaultSystemBrowserString).Scheme,
            AuthSessionCallback);
          // Set before Start so the session can ask GetPresentationAnchor for its window.
          webAuthenticationSession.PresentationContextProvider = this;
          webAuthenticationSession.Start();
      }

      [Outlet]
      NSButton CancelButton { get; set; }

      [Outlet]
      NSTextField LiginDialogHeaderTextField { get; set; }

      [Outlet]
      NSProgressIndicator LoadingIndicator { get; set; }

      [Outlet]
      NSView LoadingIndicatorOverlayView { get; set; }

      [Outlet]
      NSTextField LoginAttemptFailedTextField { get; set; }

      [Outlet]
      NSButton LoginButton { get; set; }

      [Outlet]
      NSTextField LoginDialogContentTextField { get; set; }

      [Outlet]
      NSButton OpenBrowserAutomaticallyCheckBox { get; set; }

      [Action("CancelButtonClick:")]
      void CancelButtonClick(NSObject sender)
      {
        // Goes through WindowWillClose, which cancels a session that is still in progress.
        Window.Close();
      }

      [Action("LoginButtonClick:")]
      void LoginButtonClick(NSObject sender)
      {
        StartLoginingProcess();
      }

      /// <summary>
      /// Disposes each outlet view and clears its reference; the null checks let it run more than
      /// once.
      /// </summary>
      void ReleaseDesignerOutlets()
      {
        if (CancelButton != null) {
          CancelButton.Dispose();
          CancelButton = null;
        }

        if (LiginDialogHeaderTextField != null) {
          LiginDialogHeaderTextField.Dispose();
          LiginDialogHeaderTextField = null;
        }

        if (LoginAttemptFailedTextField != null) {
          LoginAttemptFailedTextField.Dispose();
          LoginAttemptFailedTextField = null;
        }

        if (LoginButton != null) {
          LoginButton.Dispose();
          LoginButton = null;
        }

        if (LoginDialogContentTextField != null) {
          LoginDialogContentTextField.Dispose();
          LoginDialogContentTextField = null;
        }

        if (OpenBrowserAutomaticallyCheckBox != null) {
          OpenBrowserAutomaticallyCheckBox.Dispose();
          OpenBrowserAutomaticallyCheckBox = null;
        }

        if (LoadingIndicatorOverlayView != null) {
          LoadingIndicatorOverlayView.Dispose();
          LoadingIndicatorOverlayView = null;
        }

        if (LoadingIndicator != null) {
          LoadingIndicator.Dispose();
          LoadingIndicator = null;
        }
      }
  }
}
