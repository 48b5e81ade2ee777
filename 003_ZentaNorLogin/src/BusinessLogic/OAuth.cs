/*
 * Sends the OAuth HTTP calls of the login flow: it exchanges an authorization code or a refresh
 * token for tokens, revokes a token and reads user info. Each public method gets a fresh request
 * builder from the factory and seeds it with a base path and API version through a private
 * metadata object. It then adds path parts and body parameters, builds a typed request and
 * executes it on a client from the client provider. Token exchanges authenticate with Basic
 * credentials built from the app id and secret, while revocation and user info send the caller's
 * access token as a Bearer credential.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.Request;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Infrastructure.ContentFormatters;
using ZentaNor.Login.Infrastructure.Crypto;
using ZentaNor.Login.Infrastructure.RequestParameters;

namespace ZentaNor.Login.BusinessLogic
{
    public class OAuth : IOAuth
    {
        /// <summary>
        /// Carries the API version and base path segment that a request builder is seeded with; a
        /// new instance is made for each request.
        /// </summary>
        private class ControllerMetadata : IControllerMetadata
        {
            public ApiVersion ApiVersion { get; set; }
            
            public string BaseUrlPart { get; set; }
        }

        /// <summary>
        /// Form field names and values for the token endpoint. REFRESH_TOKEN is both the grant_type
        /// value and the name of the field that holds the token.
        /// </summary>
        private const string REDIRECT_URL = "redirect_uri";
        private const string CODE = "code";
        private const string GRANT_TYPE = "grant_type";
        private const string AUTHORIZATION_CODE = "authorization_code";
        private const string REFRESH_TOKEN = "refresh_token";

        private const string BASIC_AUTH_SCHEME = "Basic";
        private const string BEARER_AUTH_SCHEME = "Bearer";
        /// <summary>
        /// Base path segments and extra path parts: OAUTH is shared by the token and revoke calls,
        /// and USER is used by user info.
        /// </summary>
        private const string OAUTH = "OAuth";
        private const string USER = "User";
        private const string REVOKE_PART = "revoke";
        private const string INFO_PART = "info";

        private readonly IOAuthClientProvider clientProvider;
        private readonly IRequestBuilderFactory requestBuilderFactory;
        private readonly IContentFormattersFactory contentFormattersFactory;

        public OAuth(IRequestBuilderFactory requestBuilderFactory, IOAuthClientProvider clientProvider, IContentFormattersFactory contentFormattersFactory)
        {
            this.requestBuilderFactory = requestBuilderFactory;
            this.clientProvider = clientProvider;
            this.contentFormattersFactory = contentFormattersFactory;
        }

        /// <summary>
        /// Authorization-code grant. The server compares the redirect URL with the one used when
        /// the code was issued, so the caller must pass that same string.
        /// </summary>
        public OperationResult<NdRefreshTokenResponse> ObtainTokensByCode(string code, string redirectUrl, string ndAppId, string ndAppSecret)
        {
            var requestParameters = new List<IRequestParameter<string>>
                {
                    new RequestParameter<string>(GRANT_TYPE, AUTHORIZATION_CODE),
                    new RequestParameter<string>(CODE, code),
                    new RequestParameter<string>(REDIRECT_URL, redirectUrl)
                };

            return ObtainTokens(requestParameters, ndAppId, ndAppSecret);
        }
        
        public OperationResult<NdRefreshTokenResponse> ObtainTokensByRefreshToken(string refreshToken, string ndAppId, string ndAppSecret)
        {
            // A null or empty refresh token fails at once with GeneralError, and no request is
            // sent.
            if (string.IsNullOrEmpty(refreshToken))
            {
                return new OperationResult<NdRefreshTokenResponse>()
                {
                    Status = OperationStatus.GeneralError,
                    StatusMessage = "No refresh token"
                };
            }

            var requestParameters = new List<IRequestParameter<string>>
                                    {
                                        new RequestParameter<string>(GRANT_TYPE, REFRESH_TOKEN),
                                        new RequestParameter<string>(REFRESH_TOKEN, refreshToken)
                                    };
            return ObtainTokens(requestParameters, ndAppId, ndAppSecret);
        }

        /// <summary>
        /// Shared token request: a POST to the OAuth base path with no API version. The body is
        /// form-url-encoded from the given parameters, the request is authenticated with Basic app
        /// credentials, and the response is read as NdRefreshTokenResponse.
        /// </summary>
        private OperationResult<NdRefreshTokenResponse> ObtainTokens(IEnumerable<IRequestParameter<string>> requestParameters, string ndAppId, string ndAppSecret)
        {
            var requestBuilder = this.requestBuilderFactory.Get();

            requestBuilder.SetInitialData(new ControllerMetadata { ApiVersion = ApiVersion.None, BaseUrlPart = OAUTH })
                            .SetMethod(HttpMethod.Post)
                            .SetContentFormatter(this.contentFormattersFactory.GetSpecific<FormUrlEncodedFormatter>())
                            .AddBodyParameter<string>(requestParameters);

            var request = requestBuilder.Build<NdRefreshTokenResponse>();

            // CancellationToken.None means the call runs until it completes or fails, and callers
            // cannot abort it.
            return request.Execute(this.clientProvider.GetClient(GetAuthenticationHeader(ndAppId, ndAppSecret)), CancellationToken.None);
        }

        /// <summary>
        /// Posts the token and its type hint to OAuth/revoke under API version 1.3, authenticated
        /// with the access token as Bearer. The host is null by default and is passed on to the
        /// client provider.
        /// </summary>
        public OperationResult<NdRevokeTokenResponse> RevokeToken(string accessToken, string token, TokenTypeHint hint, string host = null)
        {
            var requestBuilder = this.requestBuilderFactory.Get();

            requestBuilder.SetInitialData(new ControllerMetadata()
                                          {
                                                ApiVersion = ApiVersion.V1_3,
                                                BaseUrlPart = OAUTH
                                          })
                            .SetMethod(HttpMethod.Post)
                            .AddUriPart(REVOKE_PART)
                            .SetContentFormatter(this.contentFormattersFactory.GetSpecific<FormUrlEncodedFormatter>())
                            .AddBodyParameter(new TokenParameter().SetValue(token))
                            .AddBodyParameter(new TokenTypeHintParameter().SetValue(hint));

            var request = requestBuilder.Build<NdRevokeTokenResponse>();

            return request.Execute(this.clientProvider.GetClient(GetAuthenticationHeader(accessToken), host), CancellationToken.None);
        }
        
        /// <summary>
        /// The path is User/{userId}/info, or User/info when userId is null, empty or whitespace.
        /// It is a GET with no body, authenticated with the access token as Bearer.
        /// </summary>
        public OperationResult<NdUserInfo> GetUserInfo(string userId, string accessToken)
        {
            var requestBuilder = this.requestBuilderFactory.Get();

            requestBuilder.SetInitialData(new ControllerMetadata
                                          {
                                              ApiVersion = ApiVersion.None,
                                              BaseUrlPart = USER                                              
                                          })
                          .SetMethod(HttpMethod.Get);
            if (!string.IsNullOrWhiteSpace(userId))
            {
                requestBuilder.AddUriPart(userId);
            }
            requestBuilder.AddUriPart(INFO_PART);

            var request = requestBuilder.Build<NdUserInfo>();

            return request.Execute(this.clientProvider.GetClient(GetAuthenticationHeader(accessToken)), CancellationToken.None);
        }
        
        /// <summary>
        /// Encodes "id:secret" as ASCII and then Base64. For example, app id "app" and secret "s3"
        /// give "app:s3" and the header value "Basic YXBwOnMz".
        /// </summary>
        private AuthenticationHeaderValue GetAuthenticationHeader(string ndAppId, string ndAppSecret)
        {
            string signString = $"{ndAppId}:{ndAppSecret}";
            var data = Encoding.ASCII.GetBytes(signString);
            return new AuthenticationHeaderValue(BASIC_AUTH_SCHEME, Convert.ToBase64String(data));
        }
        
        /// <summary>
        /// Bearer header that carries the access token unchanged.
        /// </summary>
        private AuthenticationHeaderValue GetAuthenticationHeader(string accessToken)
        {
            return new AuthenticationHeaderValue(BEARER_AUTH_SCHEME, accessToken);
        }
    }
}
