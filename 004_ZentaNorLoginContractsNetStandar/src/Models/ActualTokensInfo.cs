/*
 * Plain holder for an access token, a refresh token and a non-nullable expiry date.
 */
using System;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.Login.Contracts.Models
{ 
    public class ActualTokensInfo
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
