/*
 * Builds the general resilience pipeline for REST calls: a retry strategy wrapped around a circuit
 * breaker, exposed as a legacy Polly policy through GetPolicy. Retries cover responses whose
 * status is in the configured retry list, and calls rejected by an open circuit, with exponential,
 * jittered delays capped at the configured maximum. The breaker counts every non-success status as
 * a failure and opens for the configured break time once the failure ratio over the sampling
 * window is reached.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Rest.Contracts;
using Pathoschild.Http.Client;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;

namespace ZentaNor.MileVio.Rest.Infrastructure.Resilience;

public class CommonRestPolicyProvider : ICommonPolicyProvider
{
    private readonly ILogger logger;
    private readonly ResiliencePolicyOptions policyOptions = new();
    private readonly ResiliencePipeline<HttpResponseMessage> commonPolicy;

    public CommonRestPolicyProvider([NotNull] ILogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The strategy added first sits outermost, so each retry attempt passes through the
        // breaker and can catch its BrokenCircuitException.
        commonPolicy = new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRetry(GetCommonStrategyOptions())
            .AddCircuitBreaker(GetCircuitBreakerOptions())
            .Build();
    }
    
    public IAsyncPolicy<HttpResponseMessage> GetPolicy()
    {
        return commonPolicy.AsAsyncPolicy();
    }

    private RetryStrategyOptions<HttpResponseMessage> GetCommonStrategyOptions()
    {
        return new RetryStrategyOptions<HttpResponseMessage>
        {
            MaxRetryAttempts = policyOptions.DefaultMaxRetries,
            MaxDelay = policyOptions.RequestMaxDelay,
            // handle circuit breaker for case where circuit is already open (happens during service is down)
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .HandleResult(message => policyOptions.RetryHttpStatuses.Contains(message.StatusCode))
                .Handle<BrokenCircuitException>(),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            OnRetry = LogRetry
        };
    }

    private CircuitBreakerStrategyOptions<HttpResponseMessage> GetCircuitBreakerOptions()
    {
        // The breaker does not open until at least MinimumThroughput calls fall within
        // SamplingDuration, whatever the failure ratio.
        return new CircuitBreakerStrategyOptions<HttpResponseMessage>
        {
            FailureRatio = policyOptions.CircuitBreakerFailureRate,
            SamplingDuration = policyOptions.CircuitBreakerSampling,
            MinimumThroughput = policyOptions.CircuitBreakerMinimumThroughput,
            BreakDuration = policyOptions.CircuitBreakerBreakDuration,
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .HandleResult(x => !x.IsSuccessStatusCode),
            StateProvider = new CircuitBreakerStateProvider(),
            OnOpened = OnCircuitOpen,
            OnClosed = OnCircuitClosed
        };
    }

    private ValueTask LogRetry(OnRetryArguments<HttpResponseMessage> args)
    {
        // Result-based retries carry no exception, so they are logged through this branch without
        // a URL.
        if (args.Outcome.Exception is not ApiException apiException)
        {
            logger.LogDebug($"Request failed: {args.Outcome.Exception}. Retrying: {args.AttemptNumber}");
            return default;
        }

        var url = apiException.ResponseMessage.RequestMessage.RequestUri;

        logger.LogDebug($"Request {url} failed: {apiException.Message}. Retrying: {args.AttemptNumber}");
        return default;
    }

    /// <summary>
    /// Only logs; the breaker itself rejects calls for BreakDuration.
    /// </summary>
    private async ValueTask OnCircuitOpen(OnCircuitOpenedArguments<HttpResponseMessage> arguments)
    {
        logger.LogDebug($"Circuit breaker is opened for {arguments.BreakDuration}.");
    }

    /// <summary>
    /// Only logs when calls are allowed through again.
    /// </summary>
    private async ValueTask OnCircuitClosed(OnCircuitClosedArguments<HttpResponseMessage> arguments)
    {
        logger.LogDebug($"Circuit breaker is closed.");
    }
}
