/*
 * Names one extra HTTP status code, 429, as an enum member.
 */
namespace ZentaNor.Login.Contracts.Enums
{
    public enum AdditionalHttpStatusCodes
    {
        TooManyRequests = 429
    }
}
