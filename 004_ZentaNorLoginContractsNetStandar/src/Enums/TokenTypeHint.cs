/*
 * Token kinds a revoke call can name; Undefined is the default value.
 */
namespace ZentaNor.Login.Contracts.Enums
{
    public enum TokenTypeHint
    {
        Undefined,
        AccessToken,
        RefreshToken,
        AuthorizationToken
    }
}
