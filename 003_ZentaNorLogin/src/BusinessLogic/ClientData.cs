/*
 * Supplies the client details the login layer needs per request: host name, API URI and proxy
 * settings from the current host settings, the user agent string, and the client id and secret. A
 * ClientContext stored in CallContext under "3dPartyClientId" takes priority over the host
 * settings' client. Token reads and writes go to the shared authentication storage adapter. Token
 * exceptions become logout messages or log entries.
 */
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Messages;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Helpers;
using ZentaNor.Login.Infrastructure.Extensions;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System;
using ZentaNor.Login.Contracts.Helpers;
using ZentaNor.Login.Contracts.Proxy;

namespace ZentaNor.Login.BusinessLogic
{
    public class ClientData : IClientData
    {
        private readonly IEventStream eventStream;
        private readonly IAuthenticationStorageAdapter authenticationStorageAdapter;
        private readonly IHostSettingsProvider hostSettingsProvider;
        private readonly IUserAgentProvider userAgentProvider;
        private readonly IExceptionLogger exceptionLogger;

        public ClientData(IEventStream eventStream, IAuthenticationStorageAdapter authenticationStorageAdapter, 
            IHostSettingsProvider hostSettingsProvider, IUserAgentProvider userAgentProvider, IExceptionLogger exceptionLogger,
            IEnumerable<IWebResponseHandler> webResponseHandlers)
        {
            this.eventStream = eventStream;
            this.authenticationStorageAdapter = authenticationStorageAdapter;
            this.hostSettingsProvider = hostSettingsProvider;
            this.userAgentProvider = userAgentProvider;
            this.exceptionLogger = exceptionLogger;
            // Materialized once, so the injected sequence is enumerated only at construction.
            WebResponseHandlers = webResponseHandlers.ToArray();
        }

        /// <summary>
        /// Read from the current settings on every access, so a change of host is reflected
        /// immediately.
        /// </summary>
        public string HostName => hostSettingsProvider.GetCurrentSettings().Name;

        public Uri ApiUri => NdApiUrlFormatHelper.GetApiUriForHost(HostName);

        /// <summary>
        /// Conversion can reset the host settings' proxy fields to defaults when the custom host is
        /// rejected; see ProxyHelper.
        /// </summary>
        public ProxySettings ProxySettings => Helpers.ProxyHelper.ConvertProxySettings(hostSettingsProvider.ProxySettings);

        public string GetUserAgentString()
        {
            return userAgentProvider.GetUserAgentString(true);
        }

        public string GetClientId()
        {
            // When a client context is set and yields a client id, that id wins; otherwise the
            // expression falls back to the current host settings' client id.
            return ((ClientContext) CallContext.GetData("3dPartyClientId")).NullCheck(x => x.ClientId) ?? hostSettingsProvider.GetCurrentSettings().ClientId;
        }

        public string GetClientSecret(string clientId)
        {
            ClientContext clientContext = ((ClientContext) CallContext.GetData("3dPartyClientId"));
            // The context secret is returned only when the context's client id matches the
            // requested one exactly (ordinal, case-sensitive).
            if (clientContext?.ClientId.Equals(clientId) == true)
            {
                return clientContext.ClientSecret;
            }
            
            HostInfo currentSettings = hostSettingsProvider.GetCurrentSettings();
            if (currentSettings.ClientId.Equals(clientId))
            {
                return currentSettings.ClientSecret;
            }
            else
            {
                // Neither the call context nor the host settings has this client, so no secret is
                // available.
                return null;
            }
        }
        public void SaveTokens(NdRefreshTokenResponse accessTokens, string key)
        {
            // Tokens go to the single storage adapter whatever the key.
            authenticationStorageAdapter.SaveTokens(accessTokens);
        }

        public string GetSavedRefreshToken(string key)
        {
            return authenticationStorageAdapter.GetRefreshToken();
        }

        public string GetSavedAccessToken(string key)
        {
            return authenticationStorageAdapter.GetAccessToken();
        }

        public bool ShouldUpdateAccessToken(string key)
        {
            // Same refresh condition as AuthenticationAdapter.GetAccessToken: expired by local
            // time and a readable refresh token present. An unreadable refresh token yields false.
            return authenticationStorageAdapter.GetAccessTokenExpirationDate() < DateTime.Now
                    && !string.IsNullOrWhiteSpace(authenticationStorageAdapter.RetrieveRefreshToken());
        }

        public void HandleTokenExceptions(Exception exception, string clientId)
        {
            // A CryptographicException triggers a logout message for the given client; any other
            // exception is only logged.
            if (exception is System.Security.Cryptography.CryptographicException)
            {
                eventStream.Push(new LogoutMessage(null)
                {
                    ClientId = clientId
                });
            }
            else
            {
                exceptionLogger.Log(exception);
            }
        }
        
        public IEnumerable<IWebResponseHandler> WebResponseHandlers { get; set; }
    }
    
}
