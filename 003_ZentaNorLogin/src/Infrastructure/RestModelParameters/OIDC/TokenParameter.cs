/*
 * A "token" request parameter that starts with a null value; SetValue stores the token and returns
 * the same instance for inline chaining.
 */
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;
using ZentaNor.Login.Infrastructure.RequestParameters;

namespace ZentaNor.Login.Infrastructure.Crypto
{
    public class TokenParameter : RequestParameter<string>
    {
        public TokenParameter() : base("token", null, false)
        {
        }

        public TokenParameter SetValue(string token)
        {
            Value = token;
            return this;
        }
    }
}
