/*
 * Drives an embedded web view through logout, a blank page and then login, and captures the
 * authorization code from the redirect into AuthorizationResult before closing the window.
 */
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.Client.Helpers;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public partial class LoginWithEmbeddedBrowserViewModel : WindowBaseViewModel
{
    private const string BlankUri = "about:///blank";

    [ObservableProperty] private Uri? navigatingUri;
    [ObservableProperty] private bool showBrowser;

    public Uri? LoginUri { get; set; }

    public Uri? LogoutUri { get; set; }

    public string? State { get; set; }

    public AuthorizationResult? AuthorizationResult { get; set; }

    [RelayCommand]
    private void WebViewNavigating(WebNavigatingEventArgs e)
    {
        if (e.Url is null)
        {
            return;
        }

        NameValueCollection query = System.Net.Http.UriExtensions.ParseQueryString(new Uri(e.Url));
        // Every navigation is inspected; URLs without a code in their query pass through
        // unchanged.
        if (!AuthorizationHelper.TryGetCode(query, out string? code))
        {
            return;
        }

        // A mismatched state still closes the window but records an error instead of a code.
        if (!string.Equals(AuthorizationHelper.GetState(query), State))
        {
            AuthorizationResult = new AuthorizationResult {ErrorDetails = "Invalid state."};
            CloseWindowCommand?.Execute(null);
            return;
        }

        AuthorizationResult = new AuthorizationResult {Code = code};
        CloseWindowCommand?.Execute(null);
    }

    [RelayCommand]
    private void WebViewNavigated(WebNavigatedEventArgs e)
    {
        if (e?.Url is null)
        {
            return;
        }

        // LogoutUri must be set before the first navigation completes. Once logout has loaded, a
        // blank page is loaded; the login page follows only after that, with the browser shown.
        if (string.Equals(e.Url, LogoutUri!.AbsoluteUri))
        {
            NavigatingUri = new Uri(BlankUri);
            return;
        }

        if (string.Equals(e.Url, BlankUri))
        {
            NavigatingUri = LoginUri;
            ShowBrowser = true;
        }
    }
}
