// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System.Collections.Generic;
using System.Net.Http;

namespace Pathoschild.Http.Client
{
    /// <summary>Builds request bodies.</summary>
    public sealed class BodyBuilder : IBodyBuilder
    {
        /// <inheritdoc />
        public HttpContent FormUrlEncoded(IEnumerable<KeyValuePair<string, string>> arguments)
            => new FormUrlEncodedContent(arguments);
    }
}
