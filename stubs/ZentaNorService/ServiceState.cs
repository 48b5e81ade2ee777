// Stand-in for the ZentaNor sign-in service and REST API, written for this project.
// ServiceState: the data read from the data file (clients, users) and everything the service
// holds in memory (one-time codes, access and refresh tokens).
// It is partial: another file (e.g. Documents.cs) can add its own members and stores.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZentaNorService;

/// <summary>An OAuth client from the data file.</summary>
public sealed class ZentaNorClient
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}

/// <summary>An eId of a user (from the data file) and its session value.</summary>
public sealed class ZentaNorEId
{
    public string EId { get; set; }
    public string SessionValue { get; set; }
    /// <summary>When the eId expires; when absent, an hour after the request.</summary>
    public DateTimeOffset? Expires { get; set; }
}

/// <summary>A user from the data file.</summary>
public sealed class ZentaNorUser
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
    public string Organization { get; set; }
    public string SortLookupBy { get; set; }
    public string PrimaryCabinet { get; set; }
    /// <summary>Whether advanced authentication is on for this user (GET /v2/user/apa).</summary>
    public bool AdvancedAuthentication { get; set; }
    public List<ZentaNorEId> EIds { get; set; } = new();
}

/// <summary>The data file.</summary>
public sealed class ZentaNorData
{
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int CodeLifetimeSeconds { get; set; } = 600;
    /// <summary>Id (or e-mail or user name) of the user whom the sign-in page signs in; the first user when absent.</summary>
    public string SignInUser { get; set; }
    public List<ZentaNorClient> Clients { get; set; } = new();
    public List<ZentaNorUser> Users { get; set; } = new();
}

/// <summary>An issued access token.</summary>
public sealed class AccessTokenGrant
{
    public string Token { get; init; }
    public string ClientId { get; init; }
    public string UserId { get; init; }
    public DateTimeOffset Expires { get; set; }
}

/// <summary>An issued refresh token.</summary>
public sealed class RefreshTokenGrant
{
    public string Token { get; init; }
    public string ClientId { get; init; }
    public string UserId { get; init; }
}

/// <summary>An issued one-time authorization code.</summary>
public sealed class AuthorizationCodeGrant
{
    public string Code { get; init; }
    public string ClientId { get; init; }
    public string UserId { get; init; }
    public string RedirectUri { get; init; }
    public DateTimeOffset Expires { get; init; }
}

public sealed partial class ServiceState
{
    internal static readonly JsonSerializerOptions DataFileOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly ConcurrentDictionary<string, AuthorizationCodeGrant> codes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, AccessTokenGrant> accessTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RefreshTokenGrant> refreshTokens = new(StringComparer.Ordinal);

    /// <summary>The state of the service built last (BuildApp/Start); for a test's own calls.</summary>
    public static ServiceState Current { get; private set; }

    public ServiceState(ZentaNorData data, JsonObject rawData = null)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
        RawData = rawData ?? new JsonObject();
        AccessTokenLifetime = TimeSpan.FromSeconds(data.AccessTokenLifetimeSeconds);
        CodeLifetime = TimeSpan.FromSeconds(data.CodeLifetimeSeconds);
        SignInUserId = data.SignInUser;
        InitializeMore();
        Current = this;
    }

    /// <summary>Hook for other files (e.g. DocumentState.cs) to read their sections of the data file.</summary>
    partial void InitializeMore();

    /// <summary>Reads the data file (comments allowed).</summary>
    public static ServiceState Load(string dataFilePath)
    {
        var text = File.ReadAllText(dataFilePath);
        var raw = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
        var data = JsonSerializer.Deserialize<ZentaNorData>(text, DataFileOptions) ?? new ZentaNorData();
        return new ServiceState(data, raw);
    }

    /// <summary>The data file as read (clients, users, lifetimes).</summary>
    public ZentaNorData Data { get; }

    /// <summary>The whole data file as JSON, for sections that other files read (e.g. seed documents).</summary>
    public JsonObject RawData { get; }

    /// <summary>Lifetime of new access tokens (data file: accessTokenLifetimeSeconds). Settable by tests.</summary>
    public TimeSpan AccessTokenLifetime { get; set; }

    /// <summary>Lifetime of new authorization codes (data file: codeLifetimeSeconds).</summary>
    public TimeSpan CodeLifetime { get; set; }

    /// <summary>Who the sign-in page signs in (data file: signInUser; the first user when null). Settable by tests.</summary>
    public string SignInUserId { get; set; }

    // ---------------------------------------------------------------- clients and users

    public ZentaNorClient FindClient(string clientId) =>
        string.IsNullOrEmpty(clientId) ? null : Data.Clients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));

    /// <summary>Client whose id and secret both match, or null.</summary>
    public ZentaNorClient AuthenticateClient(string clientId, string clientSecret)
    {
        var client = FindClient(clientId);
        if (client == null || clientSecret == null)
        {
            return null;
        }

        var a = System.Text.Encoding.UTF8.GetBytes(client.ClientSecret ?? string.Empty);
        var b = System.Text.Encoding.UTF8.GetBytes(clientSecret);
        return CryptographicOperations.FixedTimeEquals(a, b) ? client : null;
    }

    /// <summary>User by id, e-mail or user name (case-insensitive), or null.</summary>
    public ZentaNorUser FindUser(string idEmailOrName)
    {
        if (string.IsNullOrWhiteSpace(idEmailOrName))
        {
            return null;
        }

        return Data.Users.FirstOrDefault(u => string.Equals(u.Id, idEmailOrName, StringComparison.OrdinalIgnoreCase))
            ?? Data.Users.FirstOrDefault(u => string.Equals(u.Email, idEmailOrName, StringComparison.OrdinalIgnoreCase))
            ?? Data.Users.FirstOrDefault(u => string.Equals(u.UserName, idEmailOrName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The user whom the sign-in page signs in.</summary>
    public ZentaNorUser SignInUser() => SignInUserId != null ? FindUser(SignInUserId) : Data.Users.FirstOrDefault();

    // ---------------------------------------------------------------- codes and tokens

    private static string NewSecret() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public AuthorizationCodeGrant IssueCode(string clientId, string userId, string redirectUri)
    {
        var grant = new AuthorizationCodeGrant
        {
            Code = NewSecret(),
            ClientId = clientId,
            UserId = userId,
            RedirectUri = redirectUri,
            Expires = DateTimeOffset.UtcNow + CodeLifetime
        };
        codes[grant.Code] = grant;
        return grant;
    }

    /// <summary>Takes a code (it can be taken once): null when unknown, used, expired or not the client's.</summary>
    public AuthorizationCodeGrant RedeemCode(string code, string clientId)
    {
        if (string.IsNullOrEmpty(code) || !codes.TryRemove(code, out var grant))
        {
            return null;
        }

        if (grant.Expires <= DateTimeOffset.UtcNow || !string.Equals(grant.ClientId, clientId, StringComparison.Ordinal))
        {
            return null;
        }

        return grant;
    }

    /// <summary>Issues a new access token and refresh token for the user and client.</summary>
    public (AccessTokenGrant Access, RefreshTokenGrant Refresh) IssueTokens(string clientId, string userId)
    {
        var access = new AccessTokenGrant
        {
            Token = NewSecret(),
            ClientId = clientId,
            UserId = userId,
            Expires = DateTimeOffset.UtcNow + AccessTokenLifetime
        };
        var refresh = new RefreshTokenGrant { Token = NewSecret(), ClientId = clientId, UserId = userId };
        accessTokens[access.Token] = access;
        refreshTokens[refresh.Token] = refresh;
        return (access, refresh);
    }

    /// <summary>Takes a refresh token (rotation: it is then gone): null when unknown, revoked or not the client's.</summary>
    public RefreshTokenGrant RedeemRefreshToken(string refreshToken, string clientId)
    {
        if (string.IsNullOrEmpty(refreshToken) || !refreshTokens.TryGetValue(refreshToken, out var grant))
        {
            return null;
        }

        if (!string.Equals(grant.ClientId, clientId, StringComparison.Ordinal))
        {
            return null;
        }

        return refreshTokens.TryRemove(refreshToken, out grant) ? grant : null;
    }

    /// <summary>The grant of an access token that is known and not revoked (expired or not), or null.</summary>
    public AccessTokenGrant FindAccessToken(string accessToken) =>
        !string.IsNullOrEmpty(accessToken) && accessTokens.TryGetValue(accessToken, out var grant) ? grant : null;

    /// <summary>The grant of an access token that is known, not revoked and not expired, or null.</summary>
    public AccessTokenGrant ValidateAccessToken(string accessToken)
    {
        var grant = FindAccessToken(accessToken);
        return grant != null && grant.Expires > DateTimeOffset.UtcNow ? grant : null;
    }

    /// <summary>
    /// Revokes a token of the given user; the hint ("access_token" / "refresh_token") says where to look first.
    /// False when there is no such token (unknown, already revoked, or another user's).
    /// </summary>
    public bool RevokeToken(string token, string tokenTypeHint, string userId)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        bool RevokeAccess() =>
            accessTokens.TryGetValue(token, out var a) && a.UserId == userId && accessTokens.TryRemove(token, out _);
        bool RevokeRefresh() =>
            refreshTokens.TryGetValue(token, out var r) && r.UserId == userId && refreshTokens.TryRemove(token, out _);

        return string.Equals(tokenTypeHint, "refresh_token", StringComparison.OrdinalIgnoreCase)
            ? RevokeRefresh() || RevokeAccess()
            : RevokeAccess() || RevokeRefresh();
    }

    /// <summary>Makes every access token issued so far expired (for tests of the refresh path).</summary>
    public void ExpireAccessTokens()
    {
        var now = DateTimeOffset.UtcNow.AddSeconds(-1);
        foreach (var grant in accessTokens.Values)
        {
            grant.Expires = now;
        }
    }
}
