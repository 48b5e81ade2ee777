// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System.Collections.Generic;
using System.Net.Http;

namespace Pathoschild.Http.Client
{
    /// <summary>Builds request bodies.</summary>
    public interface IBodyBuilder
    {
        /// <summary>A form URL-encoded body (application/x-www-form-urlencoded).</summary>
        HttpContent FormUrlEncoded(IEnumerable<KeyValuePair<string, string>> arguments);
    }
}
