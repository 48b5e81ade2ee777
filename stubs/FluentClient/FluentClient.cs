// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Pathoschild.Http.Client.Extensibility;

namespace Pathoschild.Http.Client
{
    /// <summary>Builds requests against a base URI and sends them through an <see cref="HttpClient"/>, running the filters around each.</summary>
    public class FluentClient : IClient
    {
        private const string UserAgentHeader = "User-Agent";

        private readonly Uri baseUri;
        private readonly bool disposeBaseClient;
        private bool isDisposed;

        /// <param name="baseUri">The base URI that relative resources are resolved against (the client's BaseAddress when null).</param>
        /// <param name="baseClient">The HTTP client that sends the requests.</param>
        /// <param name="disposeBaseClient">Whether disposing this client disposes <paramref name="baseClient"/>.</param>
        public FluentClient(Uri baseUri, HttpClient baseClient, bool disposeBaseClient)
        {
            this.BaseClient = baseClient ?? throw new ArgumentNullException(nameof(baseClient));
            this.baseUri = baseUri ?? baseClient.BaseAddress;
            this.disposeBaseClient = disposeBaseClient;
            this.Filters = new FilterCollection { new DefaultErrorFilter() };
        }

        /// <inheritdoc />
        public FilterCollection Filters { get; }

        /// <inheritdoc />
        public HttpClient BaseClient { get; }

        /// <summary>Sets the User-Agent header sent with every request.</summary>
        public IClient SetUserAgent(string userAgent)
        {
            this.BaseClient.DefaultRequestHeaders.Remove(UserAgentHeader);
            this.BaseClient.DefaultRequestHeaders.TryAddWithoutValidation(UserAgentHeader, userAgent);
            return this;
        }

        /// <inheritdoc />
        public IRequest GetAsync(string resource) => this.CreateRequest(HttpMethod.Get, resource);

        /// <inheritdoc />
        public IRequest PostAsync(string resource) => this.CreateRequest(HttpMethod.Post, resource);

        /// <inheritdoc />
        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            if (this.disposeBaseClient)
            {
                this.BaseClient.Dispose();
            }
        }

        /// <summary>Sends a request message and returns the response message.</summary>
        protected virtual Task<HttpResponseMessage> SendImplAsync(IRequest request)
        {
            this.AssertNotDisposed();
            return this.BaseClient.SendAsync(request.Message, request.CancellationToken);
        }

        /// <summary>Throws if the client has been disposed.</summary>
        protected void AssertNotDisposed()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(nameof(FluentClient));
            }
        }

        private IRequest CreateRequest(HttpMethod method, string resource)
        {
            this.AssertNotDisposed();
            var uri = this.baseUri == null ? new Uri(resource, UriKind.Absolute) : new Uri(this.baseUri, resource);
            return new Request(new HttpRequestMessage(method, uri), this.ExecuteAsync);
        }

        private async Task<IResponse> ExecuteAsync(IRequest request)
        {
            foreach (var filter in this.Filters)
            {
                filter.OnRequest(request);
            }

            IResponse response = new Response(await this.SendImplAsync(request).ConfigureAwait(false));

            foreach (var filter in this.Filters)
            {
                // Always true in this stub, so every error status throws, whereas the library lets
                // a request's options ignore HTTP errors.
                filter.OnResponse(response, true);
            }

            return response;
        }
    }
}
