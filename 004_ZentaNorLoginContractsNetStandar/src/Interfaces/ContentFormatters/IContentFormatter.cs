/*
 * Builds HTTP request content from request parameters; the factory hands out a formatter chosen by
 * HTTP method or by concrete formatter class.
 */
using System.Collections.Generic;
using System.Net.Http;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;

namespace ZentaNor.Login.Contracts.Interfaces.ContentFormatters
{
    public interface IContentFormatter
    {
        HttpContent GetContent(IEnumerable<IRequestParameter> parameters);
    }

    public interface IContentFormattersFactory
    {
        IContentFormatter GetDefault(HttpMethod httpMethod);

        IContentFormatter GetSpecific<TFormatter>()
            where TFormatter : class, IContentFormatter;
    }
}
