/*
 * Sends request parameters as an application/x-www-form-urlencoded body of name/value pairs.
 */
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace ZentaNor.Login.Infrastructure.ContentFormatters
{
    public class FormUrlEncodedFormatter : IContentFormatter
    {
        public HttpContent GetContent(IEnumerable<IRequestParameter> parameters)
        {
            // Two parameters with the same name make ToDictionary throw ArgumentException.
            return new FormUrlEncodedContent(parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.StringValue));
        }
    }
}
