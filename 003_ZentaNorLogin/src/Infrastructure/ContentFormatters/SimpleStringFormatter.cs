/*
 * Sends the parameters' string values as one plain text body, joined by commas.
 */
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace ZentaNor.Login.Infrastructure.ContentFormatters
{
    public class SimpleStringFormatter: IContentFormatter
    {
        public HttpContent GetContent(IEnumerable<IRequestParameter> parameters)
        {
            // Names are dropped; values "a" and "b" give "a,b", and no parameters give an empty
            // body.
            return new StringContent(string.Join(",", parameters.Select(parameter => parameter.StringValue)));
        }
    }
    
}
