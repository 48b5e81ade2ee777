/*
 * Contract for building a fluent HTTP client for a base URI, with extra delegating handlers added
 * to its pipeline.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.Rest.Contracts
{
    public interface IFluentClientFactory
    {
        IClient CreateFluentClient([NotNull] string baseUri, params DelegatingHandler[] additionalHandlers);
    }
}
