/*
 * API version choices; values are implicit from 0, so V1 is the default.
 */
namespace ZentaNor.Login.Contracts.Enums
{
    public enum ApiVersion
    {
        V1,
        V2,
        ndThreadV2,
        None,
        V1_1,
        V1_3
    }
}
