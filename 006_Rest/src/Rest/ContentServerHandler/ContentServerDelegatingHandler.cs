/*
 * Sends each request on unchanged. Only when the RedirectMobileDownload option is set, the request
 * is a GET, the answer is 300 and it carries the location header does the handler make a second
 * request. That request is a POST to the content server's download endpoint, carrying the 300 body
 * and its content type, the ND- headers, the original host and the user agent. The content
 * server's answer then replaces the service's.
 */
using System.Net;

namespace ZentaNor.Rest.ContentServerHandler;

/// <summary>
/// Follows the service's redirects to a content server: the service answers 300 (Multiple Choices) with the
/// content server's address in the NDContentServerLocation header and a body to hand on to it.
/// </summary>
public class ContentServerDelegatingHandler : DelegatingHandler
{
    private const string ContentServerLocationHeader = "NDContentServerLocation";
    private const string NdApiHostHeader = "NDApiHost";
    private const string NdHeaderPrefix = "ND-";
    private const string ContentServerDownloadEndpoint = "/api/v1/content/get";

    private readonly ContentServerDelegatingHandlerOptions options;

    public ContentServerDelegatingHandler(ContentServerDelegatingHandlerOptions options)
    {
        this.options = options;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!options.HasFlag(ContentServerDelegatingHandlerOptions.RedirectMobileDownload) ||
            request.Method != HttpMethod.Get ||
            response.StatusCode != HttpStatusCode.MultipleChoices ||
            !response.Headers.TryGetValues(ContentServerLocationHeader, out var locations))
        {
            return response;
        }

        // The 300 answer is disposed once its body has been copied into the new request.
        using (response)
        {
            // Only the first location value is used, and the absolute endpoint path replaces any
            // path in it, so only its scheme, host and port are kept.
            var contentServerRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(locations.First()), ContentServerDownloadEndpoint))
            {
                Content = new ByteArrayContent(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
            };
            contentServerRequest.Content.Headers.ContentType = response.Content.Headers.ContentType;
            // Headers from the 300 answer whose names start with "ND-" in any case are copied
            // without validation, so their values pass unchanged.
            foreach (var header in response.Headers.Where(x => x.Key.StartsWith(NdHeaderPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                contentServerRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Only the host name of the original request is sent, without scheme or port.
            contentServerRequest.Headers.TryAddWithoutValidation(NdApiHostHeader, request.RequestUri.Host);
            foreach (var userAgent in request.Headers.UserAgent)
            {
                contentServerRequest.Headers.UserAgent.Add(userAgent);
            }

            return await base.SendAsync(contentServerRequest, cancellationToken).ConfigureAwait(false);
        }
    }
}
