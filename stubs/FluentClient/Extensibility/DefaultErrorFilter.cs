// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
namespace Pathoschild.Http.Client.Extensibility
{
    /// <summary>Throws an <see cref="ApiException"/> for a response with an error status.</summary>
    public class DefaultErrorFilter : IHttpFilter
    {
        /// <inheritdoc />
        public void OnRequest(IRequest request)
        {
        }

        /// <inheritdoc />
        public void OnResponse(IResponse response, bool httpErrorAsException)
        {
            if (httpErrorAsException && !response.IsSuccessStatusCode)
            {
                throw new ApiException(response, $"The API query failed with status code {(int)response.Status} ({response.Status}): {response.Message.ReasonPhrase}");
            }
        }
    }
}
