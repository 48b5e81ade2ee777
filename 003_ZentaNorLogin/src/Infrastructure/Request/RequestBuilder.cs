/*
 * Fluent builder that collects the parts of a REST call (API version, method, path segments, query
 * and body parameters, header actions) and produces a Request<T> from them in Build.
 * SetInitialData clears path segments added before it, so it belongs before AddUriPart calls. It
 * keeps query parameters, body parameters and header actions. Build combines the version prefix,
 * the escaped segments and the query string into a relative URL. It formats body parameters with
 * the chosen or default formatter and applies content header actions to the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.Request;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;
using ZentaNor.Login.Helpers;

namespace ZentaNor.Login.Infrastructure.Request
{
    public class RequestBuilder : IRequestBuilder
    {
        private Contracts.Enums.ApiVersion version;
        private HttpCompletionOption completionOption;
        private HttpMethod method;
        private bool? contentServerSupportedParameter;
        /// <summary>
        /// Path segments in call order, each escaped in Build according to its double-encoding
        /// flag.
        /// </summary>
        private readonly List<UriPart> relativeUriParts;
        private readonly List<IRequestParameter> queryParameters;
        private readonly List<IRequestParameter> bodyParameters;
        private readonly List<System.Action<HttpRequestHeaders>> requestHeaderSetupActions;
        private readonly List<System.Action<HttpContentHeaders>> contentHeaderSetupActions;

        private readonly IContentFormattersFactory contentFormattersFactory;
        /// <summary>
        /// When left null, Build asks the factory for the default formatter for the current method.
        /// </summary>
        private IContentFormatter contentFormatter;
        private readonly IClientData clientData;

        public RequestBuilder(IContentFormattersFactory contentFormattersFactory, IClientData clientData)
        {
            this.contentFormattersFactory = contentFormattersFactory;

            relativeUriParts = new List<UriPart>();
            queryParameters = new List<IRequestParameter>();
            bodyParameters = new List<IRequestParameter>();
            requestHeaderSetupActions = new List<System.Action<HttpRequestHeaders>>();
            contentHeaderSetupActions = new List<System.Action<HttpContentHeaders>>();
            this.clientData = clientData;
            contentServerSupportedParameter = null;
        }

        private void AddUriPart(string uriPart, bool isDoubleEncoded)
        {
            relativeUriParts.Add(new UriPart(uriPart, isDoubleEncoded));
        }

        /// <summary>
        /// Only the segment list is reset here.
        /// </summary>
        public IRequestBuilder SetInitialData(IControllerMetadata metadata)
        {
            version = metadata.ApiVersion;
            relativeUriParts.Clear();

            AddUriPart(metadata.BaseUrlPart, false);
            return this;
        }

        public IRequestBuilder SetMethod(HttpMethod method)
        {
            this.method = method;
            return this;
        }

        public IRequestBuilder SetCompletionOption(HttpCompletionOption completionOption)
        {
            this.completionOption = completionOption;
            return this;
        }

        public IRequestBuilder AddUriPart(string uriPart)
        {
            AddUriPart(uriPart, false);
            return this;
        }

        public IRequestBuilder AddDoubleEncodedUriPart(string uriPart)
        {
            AddUriPart(uriPart, true);
            return this;
        }

        public IRequestBuilder AddQueryParameter<T>(IRequestParameter<T> parameter)
        {
            queryParameters.Add(parameter);
            return this;
        }

        public IRequestBuilder AddQueryParameter<T>(IEnumerable<IRequestParameter<T>> parameters)
        {
            queryParameters.AddRange(parameters);
            return this;
        }

        public IRequestBuilder AddBodyParameter<T>(IRequestParameter<T> parameter)
        {
            bodyParameters.Add(parameter);
            return this;
        }

        public IRequestBuilder AddBodyParameter<T>(IEnumerable<IRequestParameter<T>> parameters)
        {
            bodyParameters.AddRange(parameters);
            return this;
        }

        public IRequestBuilder SetContentServerSupported(bool contentServerSupported)
        {
            contentServerSupportedParameter = contentServerSupported;
            return this;
        }

        public IRequestBuilder SetContentFormatter(IContentFormatter contentFormatter)
        {
            this.contentFormatter = contentFormatter;
            return this;
        }

        /// <summary>
        /// Actions accumulate rather than replace; all of them run on the request headers, in
        /// order.
        /// </summary>
        public IRequestBuilder SetRequestHeaders(System.Action<HttpRequestHeaders> action)
        {
            requestHeaderSetupActions.Add(action);
            return this;
        }

        /// <summary>
        /// These actions run only if Build produces body content; without body parameters they are
        /// dropped.
        /// </summary>
        public IRequestBuilder SetContentHeaders(System.Action<HttpContentHeaders> action)
        {
            contentHeaderSetupActions.Add(action);
            return this;
        }

        /// <summary>
        /// Example: V2 with base part "users", segment "a b" and query q = "x&amp;y" gives
        /// "api/v2/users/a%20b?q=x%26y". V1 gives "v1" and V1_1 gives "v1_1". Any other version
        /// leaves the prefix empty, so the URL starts with "/".
        /// </summary>
        public IRequest<T> Build<T>()
        {
            StringBuilder sb = new StringBuilder();
            switch (version)
            {
                case Contracts.Enums.ApiVersion.V1_3:
                case Contracts.Enums.ApiVersion.V1_1:
                case Contracts.Enums.ApiVersion.V1:
                    sb = new StringBuilder(version.ToString().ToLower());
                    break;
                case Contracts.Enums.ApiVersion.V2:
                    sb = new StringBuilder($"api/v2");
                    break;
            }

            foreach (var part in relativeUriParts)
            {
                // Plain segments go through EscapeUriString, which leaves '/' unescaped, so a
                // segment containing '/' adds path levels. Double-encoded segments use
                // UrlEncodingHelper instead.
                sb.Append($"/{(part.IsDoubleEncoded ? UrlEncodingHelper.GetUrlEncodedAttributeValue(part.UriPartString, true) : System.Uri.EscapeUriString(part.UriPartString))}");
            }

            if (queryParameters.Any())
            {
                sb.Append("?");
                // Names are always data-escaped, while values are escaped unless already marked
                // encoded, and a null value gives "name=".
                sb.Append(string.Join("&", queryParameters.Select(param => string.Join("=", System.Uri.EscapeDataString(param.Name), EscapeQueryParameterValue(param)))));
            }

            HttpContent content = null;
            // Content is created only when body parameters exist, so a POST without them is sent
            // with no body.
            if (bodyParameters.Any())
                content = contentFormatter == null ? contentFormattersFactory.GetDefault(method).GetContent(bodyParameters) : contentFormatter.GetContent(bodyParameters);
            if (content != null)
                foreach (var contentHeader in contentHeaderSetupActions)
                    contentHeader.Invoke(content.Headers);

            return new Request<T>(sb.ToString(), method, content, requestHeaderSetupActions, completionOption, clientData, contentServerSupportedParameter);
        }

        private string EscapeQueryParameterValue(IRequestParameter requestParameter)
        {
            var result = requestParameter.StringValue ?? string.Empty;

            return requestParameter.IsEncoded ? result : System.Uri.EscapeDataString(result);
        }
    }
}
