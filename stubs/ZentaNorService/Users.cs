// Stand-in for the ZentaNor sign-in service and REST API, written for this project.
// Users: user information (GET /v1/User/info, /v1/User/{emailOrGuid}[/info]), advanced authentication
// (GET /v2/user/apa) and eId session values (GET /v2/user/eid/{eId}); all need a valid Bearer token.

using System.Text.Json.Serialization;

namespace ZentaNorService;

/// <summary>User information as NdUserInfo reads it.</summary>
public sealed record UserInfoResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Email,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("organization"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Organization,
    [property: JsonPropertyName("sortLookupBy"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string SortLookupBy,
    [property: JsonPropertyName("primaryCabinet"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string PrimaryCabinet)
{
    public static UserInfoResponse From(ZentaNorUser user) =>
        new(user.Id, user.Email, user.DisplayName, user.Organization, user.SortLookupBy, user.PrimaryCabinet);
}

/// <summary>Session value of an eId as VallaRel's NdSessionValueInfo reads it ("hugx" is its sessionValue).</summary>
public sealed record SessionValueResponse(
    [property: JsonPropertyName("eIdExp")] DateTimeOffset EIdExp,
    [property: JsonPropertyName("hugx")] string SessionValue);

public static class Users
{
    public static WebApplication MapUsers(this WebApplication app)
    {
        var api = app.MapGroup("").RequireZentaNorToken();

        api.MapGet("/v1/User/info", (HttpContext context) => Results.Json(UserInfoResponse.From(context.ZentaNorUser())));
        api.MapGet("/v1/User/{emailOrGuid}", UserByIdOrEmail);
        api.MapGet("/v1/User/{emailOrGuid}/info", UserByIdOrEmail);

        api.MapGet("/v2/user/apa", (HttpContext context) => Results.Json(context.ZentaNorUser().AdvancedAuthentication));
        api.MapGet("/v2/user/eid/{eId}", SessionValue);
        return app;
    }

    private static IResult UserByIdOrEmail(string emailOrGuid, ServiceState state)
    {
        var user = state.FindUser(emailOrGuid);
        return user == null
            ? Auth.Error(StatusCodes.Status404NotFound, "user not found")
            : Results.Json(UserInfoResponse.From(user));
    }

    private static IResult SessionValue(string eId, HttpContext context)
    {
        var entry = context.ZentaNorUser().EIds?.FirstOrDefault(e => string.Equals(e.EId, eId, StringComparison.Ordinal));
        return entry == null
            ? Auth.Error(StatusCodes.Status404NotFound, "eId not found")
            : Results.Json(new SessionValueResponse(entry.Expires ?? DateTimeOffset.UtcNow.AddHours(1), entry.SessionValue));
    }
}
