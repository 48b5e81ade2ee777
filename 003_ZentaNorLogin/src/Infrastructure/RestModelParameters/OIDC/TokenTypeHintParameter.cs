/*
 * A "token_type_hint" request parameter holding a TokenTypeHint that starts at Undefined, with a
 * chainable SetValue.
 */
using System;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Infrastructure.RequestParameters;

namespace ZentaNor.Login.Infrastructure.Crypto
{
    public class TokenTypeHintParameter : RequestParameter<TokenTypeHint>
    {
        public TokenTypeHintParameter() : base("token_type_hint", TokenTypeHint.Undefined, false)
        {
        }

        public TokenTypeHintParameter SetValue(TokenTypeHint value)
        {
            Value = value;
            return this;
        }

        /// <summary>
        /// Renders each known hint as its wire text, for example RefreshToken as "refresh_token".
        /// Undefined still renders as "undefined", and any other enum value throws
        /// ArgumentOutOfRangeException when StringValue is read, for instance while a query string
        /// is built.
        /// </summary>
        public override string StringValue
        {
            get
            {
                switch (Value)
                {
                    case TokenTypeHint.Undefined:
                        return "undefined";
                    case TokenTypeHint.AccessToken:
                        return "access_token";
                    case TokenTypeHint.RefreshToken:
                        return "refresh_token";
                    case TokenTypeHint.AuthorizationToken:
                        return "authorization_token";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
