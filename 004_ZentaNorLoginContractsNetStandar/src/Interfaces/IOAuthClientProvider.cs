/*
 * Returns an HttpClient carrying the given authorization header, optionally for a host, wrapped in
 * OperationResult.
 */
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IOAuthClientProvider
    {
        OperationResult<System.Net.Http.HttpClient> GetClient(System.Net.Http.Headers.AuthenticationHeaderValue authenticationHeaderValue, string host = null);
    }
}
