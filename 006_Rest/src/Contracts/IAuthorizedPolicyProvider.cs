/*
 * Supplies a Polly async policy over HTTP response messages for authorized requests.
 */
using Polly;
using System.Net.Http;

namespace ZentaNor.MileVio.Rest.Contracts
{
    public interface IAuthorizedPolicyProvider
    {
        IAsyncPolicy<HttpResponseMessage> GetPolicy();
    }
}
