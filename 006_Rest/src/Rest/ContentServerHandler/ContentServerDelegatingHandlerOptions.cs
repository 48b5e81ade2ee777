namespace ZentaNor.Rest.ContentServerHandler;

/// <summary>
/// What <see cref="ContentServerDelegatingHandler"/> does with the service's answers
/// </summary>
[Flags]
public enum ContentServerDelegatingHandlerOptions
{
    None = 0,

    /// <summary>
    /// Kept with the rest of the options; nothing in this build acts on it
    /// </summary>
    AddPnotesToRecent = 1 << 0,

    /// <summary>
    /// Follows a download that the service redirects to a content server
    /// </summary>
    RedirectMobileDownload = 1 << 1
}
