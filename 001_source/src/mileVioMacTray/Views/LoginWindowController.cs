/*
 * Shows the OAuth sign-in page in an embedded WKWebView and watches each navigation for the
 * sign-in result. The constructor builds the web view over the window's content area and sets
 * itself as navigation delegate, so WebKit asks DecidePolicy about each request. When the redirect
 * URI is reached, DecidePolicy checks the state parameter and calls the authentication adapter. It
 * then publishes LoginFinished or AlreadyLoggedInMessage on the event stream and closes the
 * window.
 */
using Foundation;
using AppKit;
using WebKit;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Messages;
using Nancy.Helpers;
using System;

namespace mileVioMacTray.Views {
  [Register ("LoginWindowController")]
  public class LoginWindowController : NSWindowController, IWKNavigationDelegate {

    readonly IAuthenticationAdapter authenticationAdapter;
    IEventStream globalEvents;
    AuthenticationConfiguration authenticationConfiguration;

    public LoginWindowController (IAuthenticationAdapter authenticationAdapter, IEventStream globalEvents) : base ("LoginWindow") {
      this.authenticationAdapter = authenticationAdapter;
      this.globalEvents = globalEvents;
      // Fetched once; DecidePolicy reads its logout URI, redirect prefix and state value on every
      // navigation.
      authenticationConfiguration = authenticationAdapter.GetAuthenticationConfiguration ();
      var uri = authenticationConfiguration.OAuthUri.ToString ();
      var url = new NSUrl (uri);
      var urlRequest = new NSUrlRequest (url);
      // Sized to the content view's frame at construction time.
      var webView = new WKWebView (Window.ContentView.Frame, new WKWebViewConfiguration ());
      webView.LoadRequest (urlRequest);
      webView.NavigationDelegate = this;
      Window.ContentView.AddSubview (webView);
      Window.Center ();
      Window.Title = "mileVio Login";
    }

    public override void AwakeFromNib () {
      base.AwakeFromNib ();
    }

    //strongly typed window accessor
    public new LoginWindow Window {
      get {
        return (LoginWindow)base.Window;
      }
    }

    [Export ("webView:decidePolicyForNavigationAction:decisionHandler:")]
    public virtual void DecidePolicy (WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler) {
      var resultingUri = navigationAction.Request.Url.ToString ();

      // The logout page is allowed before the user-name check below, so reaching it never closes
      // the window.
      if (resultingUri.Equals (authenticationConfiguration.LogoutUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)) {
        decisionHandler (WKNavigationActionPolicy.Allow);
        return;
      }

      // A null target frame means the page asked for a new window; the URL goes to the default
      // browser, and this request is still evaluated below.
      if (navigationAction.TargetFrame == null) {
        NSWorkspace.SharedWorkspace.OpenUrl (navigationAction.Request.Url);
      }

      // Checked on every navigation, so once a user name is known, even the first OAuth page load
      // closes the window with AlreadyLoggedInMessage.
      var authenticatedUserName = this.authenticationAdapter.GetAuthenticatedUserName ();

      if (string.IsNullOrEmpty (authenticatedUserName)) {
        if (resultingUri.StartsWith (authenticationConfiguration.ValidRedirectUriString, StringComparison.OrdinalIgnoreCase)) {
          var resultingMessage = new Uri (resultingUri, UriKind.Absolute);
          // For a redirect ending in ?code=x&state=abc, receivedState is abc, and it must equal
          // the configured value exactly, with case mattering.
          var receivedState = HttpUtility.ParseQueryString (resultingMessage.Query).Get ("state");
          var stateValue = authenticationConfiguration.StateValue;

          // Authenticate runs only when the state matches; either failure cancels the navigation
          // and leaves the window open.
          if (!string.Equals (stateValue, receivedState) || !this.authenticationAdapter.Authenticate (resultingMessage)) {
            decisionHandler (WKNavigationActionPolicy.Cancel);
            return;
          }

          this.globalEvents.Push<LoginFinished> (new LoginFinished ());
          this.Window.Close ();
        }
      } else {
        this.globalEvents.Push<AlreadyLoggedInMessage> (new AlreadyLoggedInMessage ());
        this.Window.Close ();
      }

      // Each path calls the decision handler exactly once: the logout return, the cancel return,
      // or this allow.
      decisionHandler (WKNavigationActionPolicy.Allow);
    }
  }
}
