// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Pathoschild.Http.Client
{
    /// <summary>An HTTP request being built; sent when its result is asked for.</summary>
    public interface IRequest
    {
        /// <summary>The request message that will be sent.</summary>
        HttpRequestMessage Message { get; }

        /// <summary>The token that cancels the request.</summary>
        CancellationToken CancellationToken { get; }

        /// <summary>Adds a query argument (skipped when the value is null).</summary>
        IRequest WithArgument(string key, object value);

        /// <summary>Adds query arguments (pairs with a null value are skipped).</summary>
        IRequest WithArguments<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> arguments);

        /// <summary>Adds query arguments, one for each value of each key.</summary>
        IRequest WithArguments(NameValueCollection arguments);

        /// <summary>Sets the request body.</summary>
        IRequest WithBody(Func<IBodyBuilder, HttpContent> bodyBuilder);

        /// <summary>Sets HTTP basic authentication.</summary>
        IRequest WithBasicAuthentication(string username, string password);

        /// <summary>Sets bearer token authentication.</summary>
        IRequest WithBearerAuthentication(string token);

        /// <summary>Sets the token that cancels the request.</summary>
        IRequest WithCancellationToken(CancellationToken cancellationToken);

        /// <summary>Sends the request and returns the response.</summary>
        Task<IResponse> AsResponse();

        /// <summary>Sends the request and reads the JSON response body as <typeparamref name="T"/>.</summary>
        Task<T> As<T>();
    }
}
