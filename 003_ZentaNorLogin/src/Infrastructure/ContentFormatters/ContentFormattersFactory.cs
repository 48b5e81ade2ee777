/*
 * Chooses how request parameters become HTTP content: POST maps to form URL encoding, while PUT
 * and every unmapped method get a comma-joined string.
 */
using ZentaNor.Login.Contracts.Interfaces.ContentFormatters;
using System.Collections.Generic;
using System.Net.Http;

namespace ZentaNor.Login.Infrastructure.ContentFormatters
{
    public class ContentFormattersFactory : IContentFormattersFactory
    {
        private readonly Dictionary<HttpMethod, System.Type> mapping;
        public ContentFormattersFactory()
        {
            mapping = new Dictionary<HttpMethod, System.Type>
            {
                {HttpMethod.Post, typeof(FormUrlEncodedFormatter)},
                {HttpMethod.Put, typeof(SimpleStringFormatter)}
            };
        }

        public IContentFormatter GetDefault(HttpMethod httpMethod)
        {
            if(!mapping.TryGetValue(httpMethod, out var val))
            {
                return new SimpleStringFormatter();
            }

            // A new formatter is created on each call through its public parameterless
            // constructor.
            return System.Activator.CreateInstance(val) as IContentFormatter;
        }

        public IContentFormatter GetSpecific<TFormatter>() where TFormatter : class, IContentFormatter
        {
            return System.Activator.CreateInstance<TFormatter>();
        }
    }
}
