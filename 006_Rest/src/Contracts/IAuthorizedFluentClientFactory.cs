/*
 * Contract for creating an authorized fluent HTTP client for a base URI and proxy settings;
 * RestApiBase uses it.
 */
using ZentaNor.MileVio.Common;
using Pathoschild.Http.Client;
using System.Diagnostics.CodeAnalysis;

namespace ZentaNor.MileVio.Rest.Contracts
{
    public interface IAuthorizedFluentClientFactory
    {
        IClient CreateAuthorizedFluentClient([NotNull] string baseUri, [NotNull] IProxySettings proxySettings);
    }
}
