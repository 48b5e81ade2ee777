// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Net.Http;

namespace Pathoschild.Http.Client
{
    /// <summary>Thrown when the server answers a request with an error status.</summary>
    public class ApiException : Exception
    {
        private readonly IResponse response;

        /// <param name="response">The error response.</param>
        /// <param name="message">The error message.</param>
        public ApiException(IResponse response, string message)
            : base(message)
        {
            this.response = response ?? throw new ArgumentNullException(nameof(response));
        }

        /// <summary>The response message.</summary>
        public HttpResponseMessage ResponseMessage => this.response.Message;
    }
}
