/*
 * Builds the user agent string; its flag defaults to true.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IUserAgentProvider
    {
        string GetUserAgentString(bool publishExceptionsToSplunk = true);
    }
}
