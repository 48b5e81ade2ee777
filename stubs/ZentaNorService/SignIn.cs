// Stand-in for the ZentaNor sign-in service and REST API, written for this project.
// SignIn: the sign-in page (GET /neWeb2/OAuth.aspx), the token endpoint (POST /v1/OAuth) and the
// revocation endpoint (POST /v2/OAuth/revoke), as 001's LoginFormManager, 003's OAuth/OAuthUtilities
// and 006's OAuthService call them.

using System.Text.Json.Serialization;

namespace ZentaNorService;

/// <summary>Token response as NdRefreshTokenResponse reads it.</summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>Revocation response as NdRevokeTokenResponse reads it.</summary>
public sealed record RevokeResponse([property: JsonPropertyName("Revoked")] bool Revoked);

public static class SignIn
{
    public static WebApplication MapSignIn(this WebApplication app)
    {
        app.MapGet("/neWeb2/OAuth.aspx", SignInPage);
        app.MapPost("/v1/OAuth", Token);
        app.MapPost("/v2/OAuth/revoke", Revoke);
        return app;
    }

    /// <summary>
    /// The sign-in page. Stands in for a browser session of the configured user: it signs that user in
    /// at once and redirects (302) to redirect_uri?code=...&amp;state=... with a new one-time code.
    /// </summary>
    private static IResult SignInPage(HttpContext context, ServiceState state)
    {
        var query = context.Request.Query; // keys are case-insensitive (001 sends "State")
        string clientId = query["client_id"];
        string responseType = query["response_type"];
        string redirectUri = query["redirect_uri"];
        string stateValue = query["state"];

        if (state.FindClient(clientId) == null)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_client", "unknown client_id");
        }

        if (string.IsNullOrEmpty(redirectUri))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "redirect_uri is missing");
        }

        if (!string.Equals(responseType, "code", StringComparison.Ordinal))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "unsupported_response_type", "response_type must be code");
        }

        var user = state.SignInUser();
        if (user == null)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "access_denied", "no user to sign in");
        }

        var code = state.IssueCode(clientId, user.Id, redirectUri);
        var location = redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code.Code);
        if (stateValue != null)
        {
            location += "&state=" + Uri.EscapeDataString(stateValue);
        }

        return Results.Redirect(location);
    }

    /// <summary>
    /// POST /v1/OAuth, form grant_type=authorization_code&amp;code&amp;redirect_uri or
    /// grant_type=refresh_token&amp;refresh_token, client by HTTP Basic (or client_id/client_secret in the form).
    /// </summary>
    private static async Task<IResult> Token(HttpContext context, ServiceState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!context.Request.HasFormContentType)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "form body expected");
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var (clientId, clientSecret) = Auth.BasicCredentials(context);
        if (clientId == null)
        {
            clientId = form["client_id"];
            clientSecret = form["client_secret"];
        }

        var client = state.AuthenticateClient(clientId, clientSecret);
        if (client == null)
        {
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"ZentaNor\"";
            return Auth.Error(StatusCodes.Status401Unauthorized, "invalid_client", "wrong client id or secret");
        }

        string grantType = form["grant_type"];
        string userId;
        switch (grantType)
        {
            case "authorization_code":
            {
                var grant = state.RedeemCode(form["code"], client.ClientId);
                if (grant == null)
                {
                    return Auth.Error(StatusCodes.Status400BadRequest, "invalid_grant", "unknown, used or expired code");
                }

                if (!string.Equals(grant.RedirectUri, form["redirect_uri"].ToString(), StringComparison.Ordinal))
                {
                    return Auth.Error(StatusCodes.Status400BadRequest, "invalid_grant", "redirect_uri does not match the sign-in request");
                }

                userId = grant.UserId;
                break;
            }
            case "refresh_token":
            {
                var grant = state.RedeemRefreshToken(form["refresh_token"], client.ClientId);
                if (grant == null)
                {
                    return Auth.Error(StatusCodes.Status400BadRequest, "invalid_grant", "unknown or revoked refresh token");
                }

                userId = grant.UserId;
                break;
            }
            default:
                return Auth.Error(StatusCodes.Status400BadRequest, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token");
        }

        if (state.FindUser(userId) == null)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_grant", "user no longer exists");
        }

        var (access, refresh) = state.IssueTokens(client.ClientId, userId);
        var expiresIn = (int)Math.Max(0, Math.Round((access.Expires - DateTimeOffset.UtcNow).TotalSeconds));
        return Results.Json(new TokenResponse(access.Token, refresh.Token, "bearer", expiresIn));
    }

    /// <summary>
    /// POST /v2/OAuth/revoke, Bearer access token of the user (an expired one is accepted here, so that
    /// a sign-out after expiry still revokes), form token&amp;token_type_hint=access_token|refresh_token.
    /// </summary>
    private static async Task<IResult> Revoke(HttpContext context, ServiceState state)
    {
        var bearer = state.FindAccessToken(Auth.BearerToken(context));
        if (bearer == null)
        {
            return Auth.InvalidToken(context, "unknown or revoked token");
        }

        if (!context.Request.HasFormContentType)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "form body expected");
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        string token = form["token"];
        if (string.IsNullOrEmpty(token))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "token is missing");
        }

        return Results.Json(new RevokeResponse(state.RevokeToken(token, form["token_type_hint"], bearer.UserId)));
    }
}
