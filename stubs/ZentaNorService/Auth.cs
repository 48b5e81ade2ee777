// Stand-in for the ZentaNor sign-in service and REST API, written for this project.
// Auth: Bearer-token check for API endpoints (an endpoint filter), HTTP Basic client authentication,
// and the error bodies (NdBaseError / NdError: {"error": "..."}).

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Serialization;

namespace ZentaNorService;

/// <summary>Error body as NdBaseError/NdError read it ("error"); "error_description" is for people.</summary>
public sealed record ErrorResponse(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("error_description"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ErrorDescription);

public static class Auth
{
    private const string UserItem = "ZentaNor.User";

    /// <summary>An error response {"error": code, "error_description": description}.</summary>
    public static IResult Error(int statusCode, string error, string description = null) =>
        Results.Json(new ErrorResponse(error, description), statusCode: statusCode);

    /// <summary>401 with WWW-Authenticate: Bearer, as for a missing, unknown, revoked or expired token.</summary>
    public static IResult InvalidToken(HttpContext context, string description)
    {
        context.Response.Headers.WWWAuthenticate = $"Bearer error=\"invalid_token\", error_description=\"{description}\"";
        return Error(StatusCodes.Status401Unauthorized, "invalid_token", description);
    }

    /// <summary>The token of "Authorization: Bearer ...", or null.</summary>
    public static string BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (AuthenticationHeaderValue.TryParse(header, out var value) &&
            string.Equals(value.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(value.Parameter))
        {
            return value.Parameter.Trim();
        }

        return null;
    }

    /// <summary>Client id and secret of "Authorization: Basic base64(id:secret)", or (null, null).</summary>
    public static (string ClientId, string ClientSecret) BasicCredentials(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!AuthenticationHeaderValue.TryParse(header, out var value) ||
            !string.Equals(value.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(value.Parameter))
        {
            return (null, null);
        }

        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(value.Parameter));
            var colon = text.IndexOf(':');
            return colon < 0 ? (null, null) : (text[..colon], text[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Lets the endpoint run only with a valid (known, unrevoked, unexpired) Bearer access token whose
    /// user exists; otherwise 401. The endpoint reads the user with <see cref="ZentaNorUser(HttpContext)"/>.
    /// </summary>
    public static TBuilder RequireZentaNorToken<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (invocation, next) =>
        {
            var context = invocation.HttpContext;
            var state = context.RequestServices.GetRequiredService<ServiceState>();
            var token = BearerToken(context);
            if (token == null)
            {
                return InvalidToken(context, "no bearer token");
            }

            var grant = state.ValidateAccessToken(token);
            if (grant == null)
            {
                return InvalidToken(context, state.FindAccessToken(token) == null ? "unknown or revoked token" : "token expired");
            }

            var user = state.FindUser(grant.UserId);
            if (user == null)
            {
                return InvalidToken(context, "user no longer exists");
            }

            context.Items[UserItem] = user;
            return await next(invocation);
        });

    /// <summary>The user of the request's access token (inside endpoints that RequireZentaNorToken).</summary>
    public static ZentaNorUser ZentaNorUser(this HttpContext context) => context.Items[UserItem] as ZentaNorUser;
}
