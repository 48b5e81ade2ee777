/*
 * Hands out request builders through one parameterless Get call.
 */
namespace ZentaNor.Login.Contracts.Interfaces.Request
{
    public interface IRequestBuilderFactory
    {
        IRequestBuilder Get();
    }
}
