/*
 * Builds a retry pipeline for authorized calls that retries responses with status 401
 * Unauthorized, up to the configured OAuth retry count. Before each retry, OnRetry compares the
 * bearer token the failed request sent with the token the OAuth service now returns. Only while
 * they still match is that token invalidated, so a token another caller has already replaced is
 * left alone. A semaphore serializes the invalidation, and GetPolicy exposes the pipeline as a
 * legacy Polly policy.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Rest.Contracts;
using Polly;
using Polly.Retry;
using Pathoschild.Http.Client;
using ZentaNor.MileVio.Common;
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.Rest.Infrastructure.Resilience;

public sealed class AuthorizedRestPolicyProvider : IAuthorizedPolicyProvider, IDisposable
{
    private readonly IOAuthService oAuthService;
    private readonly IHostSettingsProvider hostSettingsProvider;
    private readonly ICommonPolicyProvider commonPolicyProvider;
    private readonly ILogger logger;
    private readonly ResiliencePolicyOptions policyOptions = new();
    private readonly ResiliencePipeline<HttpResponseMessage> retryPolicy;
    /// <summary>
    /// Single-slot semaphore that lets only one retry at a time check and invalidate a token; it is
    /// released in Dispose.
    /// </summary>
    private readonly SemaphoreSlim lockObject = new(1);

    public AuthorizedRestPolicyProvider([NotNull] IOAuthService oAuthService,
        [NotNull] IHostSettingsProvider hostSettingsProvider,
        [NotNull] ICommonPolicyProvider commonPolicyProvider,
        [NotNull] ILogger logger)
    {
        this.oAuthService = oAuthService ?? throw new ArgumentNullException(nameof(oAuthService));
        this.hostSettingsProvider = hostSettingsProvider ?? throw new ArgumentNullException(nameof(hostSettingsProvider));
        this.commonPolicyProvider = commonPolicyProvider;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        retryPolicy = new ResiliencePipelineBuilder<HttpResponseMessage>().AddRetry(GetRetryUnauthorizedStrategyOptions()).Build();
    }
    
    public IAsyncPolicy<HttpResponseMessage> GetPolicy()
    {
        return retryPolicy.AsAsyncPolicy();
    }

    private async ValueTask OnRetry(OnRetryArguments<HttpResponseMessage> args)
    {
        await LogRetry(args);
        if (args.Outcome.Result.StatusCode != HttpStatusCode.Unauthorized)
        {
            return;
        }

        var hostInfo = hostSettingsProvider.GetCurrentSettings();
        // Quick check without the lock: if the current token already differs from the one sent,
        // another retry has replaced it and nothing is done.
        if (!await AccessTokenTheSame(hostInfo, GetRequestToken(args.Outcome.Result)).ConfigureAwait(false))
        {
            return;
        }

        lockObject.Wait();
        try
        {
            // Checked again under the lock, because another retry may have invalidated the token
            // while this one waited.
            var token = GetRequestToken(args.Outcome.Result);
            if (!await AccessTokenTheSame(hostInfo, token).ConfigureAwait(false))
            {
                return;
            }

            oAuthService.InvalidateSessionToken(token);
        }
        finally
        {
            lockObject.Release();
        }
    }

    public void Dispose()
    {
        lockObject.Dispose();
    }

    private async Task<bool> AccessTokenTheSame(HostInfo hostInfo, string token)
    {
        // A request with no bearer token never counts as matching, so nothing is invalidated for
        // it.
        return token != null && token.Equals(await oAuthService.GetAccessTokenAsync(hostInfo));
    }

    private string GetRequestToken(HttpResponseMessage response)
    {
        // Null when the response has no request message or the request carried no Authorization
        // header.
        return response.RequestMessage?.Headers.Authorization?.Parameter;
    }

    /// <summary>
    /// Only 401 responses are retried; a zero MaxDelay caps the wait between attempts at zero, so
    /// each retry follows at once.
    /// </summary>
    private RetryStrategyOptions<HttpResponseMessage> GetRetryUnauthorizedStrategyOptions()
    {
        return new RetryStrategyOptions<HttpResponseMessage>
        {
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .HandleResult(response => response.StatusCode == HttpStatusCode.Unauthorized),
            MaxRetryAttempts = policyOptions.OAuthMaxRetries,
            MaxDelay = TimeSpan.Zero,
            OnRetry = OnRetry
        };
    }
    
    private ValueTask LogRetry(OnRetryArguments<HttpResponseMessage> args)
    {
        // Failures carried as a response rather than an exception have a null Outcome.Exception
        // and are logged here without a URL.
        if (args.Outcome.Exception is not ApiException apiException)
        {
            logger.LogDebug($"Request failed: {args.Outcome.Exception}. Retrying: {args.AttemptNumber}");
            return default;
        }

        var url = apiException.ResponseMessage.RequestMessage.RequestUri;

        logger.LogDebug($"Request {url} failed: {apiException.Message}. Retrying: {args.AttemptNumber}");
        return default;
    }
}
