// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pathoschild.Http.Client
{
    /// <summary>The response to a sent request.</summary>
    public interface IResponse
    {
        /// <summary>The response message.</summary>
        HttpResponseMessage Message { get; }

        /// <summary>The HTTP status code.</summary>
        HttpStatusCode Status { get; }

        /// <summary>Whether the status code is a success one (2xx).</summary>
        bool IsSuccessStatusCode { get; }

        /// <summary>Reads the JSON response body as <typeparamref name="T"/>.</summary>
        Task<T> As<T>();
    }
}
