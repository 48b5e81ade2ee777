/*
 * Pulls the code and state out of an OAuth redirect, either from a WebAuthenticator result or from
 * a parsed query; a missing key gives null.
 */
using System.Collections.Specialized;
using Microsoft.Maui.Authentication;

namespace ZentaNor.MileVio.Client.Helpers;

/// <summary>
/// Reads the code and the state of the OAuth redirect (redirect_uri?code=…&amp;state=…).
/// </summary>
public static class AuthorizationHelper
{
    private const string CodeKey = "code";
    private const string StateKey = "state";

    public static string? GetState(WebAuthenticatorResult authenticatorResult) => authenticatorResult.Properties.GetValueOrDefault(StateKey);

    public static string? GetCode(WebAuthenticatorResult authenticatorResult) => authenticatorResult.Properties.GetValueOrDefault(CodeKey);

    /// <summary>
    /// True only for a present, non-empty code; code still receives the raw value.
    /// </summary>
    public static bool TryGetCode(NameValueCollection query, out string? code)
    {
        code = query[CodeKey];
        return !string.IsNullOrEmpty(code);
    }

    public static string? GetState(NameValueCollection query) => query[StateKey];
}
