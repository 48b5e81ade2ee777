namespace ZentaNor.Login.Infrastructure.Request
{
    /// <summary>
    /// Project's internal structure similar to <see cref="ZentaNor.Login.Contracts.Interfaces.RequestParameters.IRequestParameter"/>
    /// to represent an URL section with the IsDoubleEncoded flag.
    /// </summary>
    internal class UriPart
    {
        internal string UriPartString;
        internal bool IsDoubleEncoded;

        /// <summary>
        /// When isDoubleEncoded is true, Build encodes the part with UrlEncodingHelper instead of
        /// Uri.EscapeUriString.
        /// </summary>
        public UriPart(string uriPartString, bool isDoubleEncoded)
        {
            UriPartString = uriPartString;
            IsDoubleEncoded = isDoubleEncoded;
        }
    }
}
