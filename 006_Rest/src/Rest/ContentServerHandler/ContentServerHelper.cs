namespace ZentaNor.Rest.ContentServerHandler;

/// <summary>
/// Marks requests that may be served through a content server
/// </summary>
public static class ContentServerHelper
{
    private const string ContentServerSupportedQuery = "contentServerSupported";

    /// <summary>
    /// Adds (or removes) the query argument that tells the service the client can use a content server
    /// </summary>
    public static void SetContentServerParameters(HttpRequestMessage message, bool contentServerSupported)
    {
        var uri = new UriBuilder(message.RequestUri);
        var arguments = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                           .Where(x => !x.StartsWith(ContentServerSupportedQuery + "=", StringComparison.OrdinalIgnoreCase))
                           .ToList();
        if (contentServerSupported)
        {
            arguments.Add(ContentServerSupportedQuery + "=y");
        }

        uri.Query = string.Join("&", arguments);
        message.RequestUri = uri.Uri;
    }
}
