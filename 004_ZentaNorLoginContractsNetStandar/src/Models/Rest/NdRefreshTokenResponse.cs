/*
 * Token response using OAuth 2.0 field names: access and refresh token, token type, and expires_in
 * as a whole number that is 0 when absent.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract]
    public class NdRefreshTokenResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }
    }
}
