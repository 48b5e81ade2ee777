// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System;
using System.Net.Http;
using Pathoschild.Http.Client.Extensibility;

namespace Pathoschild.Http.Client
{
    /// <summary>A client that builds HTTP requests against a base URI and sends them through its <see cref="HttpClient"/>.</summary>
    public interface IClient : IDisposable
    {
        /// <summary>The filters applied to every request and response.</summary>
        FilterCollection Filters { get; }

        /// <summary>The underlying HTTP client.</summary>
        HttpClient BaseClient { get; }

        /// <summary>Creates a GET request for a resource (relative to the base URI, or absolute).</summary>
        IRequest GetAsync(string resource);

        /// <summary>Creates a POST request for a resource (relative to the base URI, or absolute).</summary>
        IRequest PostAsync(string resource);
    }
}
