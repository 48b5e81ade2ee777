using System.Net.Http;

namespace ZentaNor.MileVio.Rest.Infrastructure;

/// <summary>
/// A null property leaves that aspect of the request at its default. FluentRestClient reads this
/// object from the message property "RequestProperties".
/// </summary>
public class RequestProperties
{
    /// <summary>
    /// Gets or sets TransferEncodingChunked
    /// </summary>
    public bool? TransferEncodingChunked { get; set; }

    /// <summary>
    /// Gets or sets HttpCompletionOption
    /// </summary>
    public HttpCompletionOption? HttpCompletionOption { get; set; }

    /// <summary>
    /// Gets or sets whether Content Server is supported
    /// </summary>
    public bool? ContentServerSupported { get; set; }
}
