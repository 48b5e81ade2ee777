using ZentaNor.Rest.ContentServerHandler;
using Pathoschild.Http.Client;
using System.Net.Http;
using System.Threading.Tasks;
using System;

namespace ZentaNor.MileVio.Rest.Infrastructure;

/// <summary>
/// Fluent REST client
/// </summary>
public class FluentRestClient : FluentClient
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="baseUri">Base URI</param>
    /// <param name="httpClient">Http client</param>
    public FluentRestClient(Uri baseUri, HttpClient httpClient) : base(baseUri, httpClient, false)
    {
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendImplAsync(IRequest request)
    {
        this.AssertNotDisposed();
        // Per-request options travel in the message Properties under "RequestProperties". A
        // missing entry or a value of another type falls through to the default send below.
        if (request.Message.Properties.TryGetValue("RequestProperties", out object data))
        {
            if (data is RequestProperties requestData)
            {
                if (requestData.ContentServerSupported.HasValue)
                {
                    // This is applied only when the flag has a value. A null flag leaves the
                    // message as it was built.
                    ContentServerHelper.SetContentServerParameters(request.Message, requestData.ContentServerSupported.Value);
                }

                if (requestData.TransferEncodingChunked.HasValue)
                {
                    request.Message.Headers.TransferEncodingChunked = requestData.TransferEncodingChunked.Value;
                }

                if (requestData.HttpCompletionOption.HasValue)
                {
                    // With a completion option set, the response is returned without the success
                    // check, so non-2xx statuses come back as responses instead of exceptions. The
                    // chunked and content-server settings above still apply.
                    return await this.BaseClient.SendAsync(request.Message, requestData.HttpCompletionOption.Value, request.CancellationToken)
                                                .ConfigureAwait(false);
                }
            }
        }

        var response = await this.BaseClient.SendAsync(request.Message, request.CancellationToken).ConfigureAwait(false);
        // Any non-2xx status throws HttpRequestException here. This is the error check, since
        // FluentClientFactory removes the default error filter, and OAuthService's refresh filters
        // that exception on 400 and 401.
        response.EnsureSuccessStatusCode();
        return response;
    }
}
