/*
 * Returns a new RequestBuilder on each call, sharing the formatter factory and client data, so
 * each request starts from empty builder state rather than inheriting segments or parameters.
 */
using System.Net.Http;
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Interfaces.Request;

namespace ZentaNor.Login.Infrastructure.Request
{
    public class RequestBuilderFactory : IRequestBuilderFactory
    {
        private readonly IContentFormattersFactory contentFormattersFactory;
        private readonly IClientData clientData;

        public RequestBuilderFactory(IContentFormattersFactory contentFormattersFactory, IClientData clientData)
        {
            this.contentFormattersFactory = contentFormattersFactory;
            this.clientData = clientData;
        }

        public IRequestBuilder Get()
        {
            return new RequestBuilder(contentFormattersFactory, clientData);
        }
    }
}
