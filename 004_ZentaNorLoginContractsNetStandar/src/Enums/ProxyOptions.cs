/*
 * Proxy modes; Default and Custom are alias names for Automatic and Manual.
 */
namespace ZentaNor.Login.Contracts.Enums
{
    public enum ProxyOptions
    {
        NoProxy,
        Automatic,
        Manual,
        Default = Automatic,
        Custom = Manual
    }
}
