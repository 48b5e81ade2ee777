/*
 * Assembles an HTTP request step by step. Each setter returns the builder so calls can be chained,
 * and Build<T> turns the collected method, URI parts, query and body parameters, formatter and
 * header actions into an IRequest<T>. Builders are obtained from IRequestBuilderFactory.Get.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;

namespace ZentaNor.Login.Contracts.Interfaces.Request
{
    public interface IRequestBuilder
    {
        IRequestBuilder SetInitialData(IControllerMetadata metadata);

        IRequestBuilder SetMethod(HttpMethod method);

        IRequestBuilder SetCompletionOption(HttpCompletionOption completionOption);

        IRequestBuilder AddUriPart(string uriPart);

        IRequestBuilder AddDoubleEncodedUriPart(string uriPart);  
        
        /// <summary>
        /// Query and body parameters each take either a single parameter or a sequence, with T as
        /// the value type of IRequestParameter&lt;T&gt;.
        /// </summary>
        IRequestBuilder AddQueryParameter<T>(IRequestParameter<T> parameter);

        IRequestBuilder AddQueryParameter<T>(IEnumerable<IRequestParameter<T>> parameters);

        IRequestBuilder AddBodyParameter<T>(IRequestParameter<T> parameter);

        IRequestBuilder AddBodyParameter<T>(IEnumerable<IRequestParameter<T>> parameters);

        IRequestBuilder SetContentFormatter(IContentFormatter contentFormatter);

        /// <summary>
        /// Both header setters take an action on the header collection rather than a finished set
        /// of headers.
        /// </summary>
        IRequestBuilder SetRequestHeaders(Action<HttpRequestHeaders> action);

        IRequestBuilder SetContentHeaders(Action<HttpContentHeaders> action);

        IRequestBuilder SetContentServerSupported(bool contentServerSupported);

        IRequest<T> Build<T>();
    }
}
