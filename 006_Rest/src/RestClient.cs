using System.Diagnostics.CodeAnalysis;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Rest.Api;
using ZentaNor.MileVio.Rest.Contracts;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.Rest;

/// <summary>
/// <see cref="IRestClient"/> over the authorized fluent client of the current host
/// </summary>
public class RestClient : RestApiBase, IRestClient
{
    /// <summary>
    /// {0} is either empty or an escaped id plus '/', giving "/v1/User/info" or
    /// "/v1/User/a%40b.com/info".
    /// </summary>
    private const string UserInfo = "/v1/User/{0}info";

    public RestClient([NotNull] IAuthorizedFluentClientFactory restClientFactory, [NotNull] IHostSettingsProvider hostSettingsProvider)
        : base(restClientFactory, hostSettingsProvider)
    {
    }

    /// <inheritdoc />
    /// <remarks>With no <paramref name="emailOrGuid"/>, returns the signed-in user's information.</remarks>
    public Task<NdUserInfo> GetUserInfoAsync(string emailOrGuid, CancellationToken cancellationToken)
    {
        // Escaping keeps characters such as '@' or '/' in the id from changing the path.
        var user = string.IsNullOrWhiteSpace(emailOrGuid) ? string.Empty : $"{Uri.EscapeDataString(emailOrGuid)}/";

        return GetClient().GetAsync(string.Format(UserInfo, user))
                          .WithCancellationToken(cancellationToken)
                          .As<NdUserInfo>();
    }
}
