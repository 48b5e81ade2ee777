/*
 * Holds the message for a search request that is too long.
 */
namespace ZentaNor.Login.Properties
{
    internal static class Resources
    {
        internal const string SearchRequestLengthError = "The request is too long. Please shorten the search and try again.";
    }
}
