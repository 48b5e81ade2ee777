/*
 * Supplies a Polly async policy over HTTP response messages for common requests.
 */
using System.Net.Http;
using Polly;

namespace ZentaNor.MileVio.Rest.Contracts;

public interface ICommonPolicyProvider
{
    IAsyncPolicy<HttpResponseMessage> GetPolicy();
}
