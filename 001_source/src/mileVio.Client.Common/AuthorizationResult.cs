/*
 * Authorization outcome; success means only that ErrorDetails is null or empty.
 */
namespace ZentaNor.MileVio.Client.Common
{
    public class AuthorizationResult
    {
        public string Code { get; set; }

        public string ErrorDetails { get; set; }

        public bool Successful => string.IsNullOrEmpty(ErrorDetails);
    }
}
