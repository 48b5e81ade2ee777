// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pathoschild.Http.Client
{
    /// <summary>An HTTP request being built; <see cref="AsResponse"/> and <see cref="As{T}"/> send it.</summary>
    public sealed class Request : IRequest
    {
        private readonly Func<IRequest, Task<IResponse>> dispatcher;

        /// <param name="message">The request message.</param>
        /// <param name="dispatcher">Sends the request and returns its response.</param>
        public Request(HttpRequestMessage message, Func<IRequest, Task<IResponse>> dispatcher)
        {
            this.Message = message ?? throw new ArgumentNullException(nameof(message));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <inheritdoc />
        public HttpRequestMessage Message { get; }

        /// <inheritdoc />
        public CancellationToken CancellationToken { get; private set; }

        /// <inheritdoc />
        public IRequest WithArgument(string key, object value)
            => this.WithArguments(new[] { new KeyValuePair<string, object>(key, value) });

        /// <inheritdoc />
        public IRequest WithArguments<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> arguments)
        {
            var added = arguments
                .Where(argument => argument.Key != null && argument.Value != null)
                .Select(argument => $"{Uri.EscapeDataString(argument.Key.ToString())}={Uri.EscapeDataString(argument.Value.ToString())}");

            var uri = new UriBuilder(this.Message.RequestUri);
            uri.Query = string.Join("&", new[] { uri.Query.TrimStart('?') }.Concat(added).Where(part => part.Length > 0));
            this.Message.RequestUri = uri.Uri;
            return this;
        }

        /// <inheritdoc />
        public IRequest WithArguments(NameValueCollection arguments)
            => this.WithArguments(arguments.AllKeys.SelectMany(key =>
                (arguments.GetValues(key) ?? Array.Empty<string>()).Select(value => new KeyValuePair<string, string>(key, value))));

        /// <inheritdoc />
        public IRequest WithBody(Func<IBodyBuilder, HttpContent> bodyBuilder)
        {
            this.Message.Content = bodyBuilder(new BodyBuilder());
            return this;
        }

        /// <inheritdoc />
        public IRequest WithBasicAuthentication(string username, string password)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            this.Message.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            return this;
        }

        /// <inheritdoc />
        public IRequest WithBearerAuthentication(string token)
        {
            this.Message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return this;
        }

        /// <inheritdoc />
        public IRequest WithCancellationToken(CancellationToken cancellationToken)
        {
            this.CancellationToken = cancellationToken;
            return this;
        }

        /// <inheritdoc />
        public Task<IResponse> AsResponse() => this.dispatcher(this);

        /// <inheritdoc />
        public async Task<T> As<T>()
        {
            var response = await this.AsResponse().ConfigureAwait(false);
            using (response.Message)
            {
                return await response.As<T>().ConfigureAwait(false);
            }
        }
    }
}
