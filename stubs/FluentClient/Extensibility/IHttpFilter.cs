// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
namespace Pathoschild.Http.Client.Extensibility
{
    /// <summary>Sees every request before it is sent and every response after it arrives.</summary>
    public interface IHttpFilter
    {
        /// <summary>Called before the request is sent.</summary>
        void OnRequest(IRequest request);

        /// <summary>Called after the response arrives.</summary>
        /// <param name="response">The response.</param>
        /// <param name="httpErrorAsException">Whether an error status should be thrown as an <see cref="ApiException"/>.</param>
        void OnResponse(IResponse response, bool httpErrorAsException);
    }
}
