// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Pathoschild.Http.Client
{
    /// <summary>The response to a sent request.</summary>
    public sealed class Response : IResponse
    {
        /// <param name="message">The response message.</param>
        public Response(HttpResponseMessage message)
        {
            this.Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        /// <inheritdoc />
        public HttpResponseMessage Message { get; }

        /// <inheritdoc />
        public HttpStatusCode Status => this.Message.StatusCode;

        /// <inheritdoc />
        public bool IsSuccessStatusCode => this.Message.IsSuccessStatusCode;

        /// <inheritdoc />
        public async Task<T> As<T>()
        {
            var json = await this.Message.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
