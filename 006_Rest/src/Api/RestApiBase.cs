/*
 * Base for API classes. GetClient builds a new authorized client on each call from the current
 * host settings' API URL and the proxy settings, so changed settings take effect on the next
 * request without rebuilding the API object.
 */
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Rest.Contracts;
using Pathoschild.Http.Client;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ZentaNor.MileVio.Rest.Api
{
    public abstract class RestApiBase
    {
        private readonly IAuthorizedFluentClientFactory restClientFactory;
        private readonly IHostSettingsProvider hostSettingsProvider;

        protected RestApiBase([NotNull] IAuthorizedFluentClientFactory restClientFactory, [NotNull] IHostSettingsProvider hostSettingsProvider)
        {
            this.restClientFactory = restClientFactory ?? throw new ArgumentNullException(nameof(restClientFactory));
            this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
        }

        /// <summary>
        /// The base URI is read again from GetCurrentSettings on every call.
        /// </summary>
        protected IClient GetClient()
            => this.restClientFactory.CreateAuthorizedFluentClient(this.hostSettingsProvider.GetCurrentSettings().GetApiUrl(), this.hostSettingsProvider.ProxySettings);
    }
}
