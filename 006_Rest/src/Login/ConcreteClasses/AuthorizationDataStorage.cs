using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Models;

namespace ZentaNor.MileVio.ServerHost.Login.ConcreteClasses;

/// <summary>
/// Keeps the session tokens and the signed-in user's info between runs in <see cref="IMileVioStorage"/>.
/// </summary>
public class AuthorizationDataStorage : IAuthorizationDataStorage
{
    private const string CurrentUserKey = "CurrentUser";

    private readonly IMileVioStorage storage;
    private readonly object syncObject = new();
    private AuthorizationData data;

    /// <summary>
    /// Creates instance of <see cref="AuthorizationDataStorage"/> class
    /// </summary>
    /// <param name="storage"><see cref="IMileVioStorage"/> that keeps the data.</param>
    public AuthorizationDataStorage([NotNull] IMileVioStorage storage)
    {
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    /// <inheritdoc />
    public string GetAccessToken() => Read(x => x.Tokens?.AccessToken);

    /// <inheritdoc />
    public string GetRefreshToken() => Read(x => x.Tokens?.RefreshToken);

    /// <inheritdoc />
    public void SaveTokens(AuthorizationTokensModel accessTokens) => Update(x => x.Tokens = accessTokens);

    /// <inheritdoc />
    public void SaveUserInfo(UserInfo userInfo) => Update(x => x.UserInfo = userInfo);

    /// <inheritdoc />
    public UserInfo GetUserInfo() => Read(x => x.UserInfo);

    /// <summary>
    /// Removes the user info and the tokens
    /// </summary>
    public void ResetCurrentUserInfo() => Update(x =>
    {
        x.UserInfo = null;
        x.Tokens = null;
    });

    private T Read<T>(Func<AuthorizationData, T> read)
    {
        lock (syncObject)
        {
            return read(Load());
        }
    }

    private void Update(Action<AuthorizationData> update)
    {
        lock (syncObject)
        {
            update(Load());
            storage.SaveData(data);
        }
    }

    private AuthorizationData Load()
    {
        return data ??= storage.GetDataByPrimaryKey<AuthorizationData>(CurrentUserKey) ?? new AuthorizationData();
    }

    private sealed class AuthorizationData
    {
        [Key]
        public string Key { get; set; } = CurrentUserKey;

        public AuthorizationTokensModel Tokens { get; set; }

        public UserInfo UserInfo { get; set; }
    }
}
