/*
 * Per-client data for HTTP calls: user agent, client id and secret, API address, host name and
 * proxy settings. It also stores tokens under a caller-given key string and holds a settable list
 * of web response handlers.
 */
using System;
using System.Collections.Generic;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Contracts.Proxy;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IClientData
    {
        string GetUserAgentString();

        string GetClientId();

        string GetClientSecret(string clientId);

        Uri ApiUri { get; }

        string HostName { get; }

        ProxySettings ProxySettings { get; }

        void SaveTokens(NdRefreshTokenResponse accessTokens, string key);

        string GetSavedRefreshToken(string key);

        string GetSavedAccessToken(string key);

        bool ShouldUpdateAccessToken(string key);

        void HandleTokenExceptions(Exception exception, string clientId);

        IEnumerable<IWebResponseHandler> WebResponseHandlers { get; set; }
        
    }
}
