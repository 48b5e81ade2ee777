namespace ZentaNor.MileVio.Rest.Infrastructure;

internal class ResiliencePolicyOptions
{
    public int DefaultMaxRetries { get; set; } = 4;

    public TimeSpan RequestMaxDelay { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Gets or sets max retries count in case of of http unAuth(401) status 
    /// </summary>
    public int OAuthMaxRetries { get; set; } = 1;
    
    /// <summary>
    /// Gets or sets failure rate to break circuit
    /// </summary>
    public double CircuitBreakerFailureRate { get; set; } = 0.50;
    
    /// <summary>
    /// Gets or sets minimum request count to break circuit
    /// </summary>
    public int CircuitBreakerMinimumThroughput { get; set; } = 8;
    
    /// <summary>
    /// Gets or sets sampling duration to calculate failure rate to break circuit
    /// </summary>
    public TimeSpan CircuitBreakerSampling { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Gets or sets operation delay before circuit becomes half-open
    /// </summary>
    public TimeSpan CircuitBreakerBreakDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 502, 503, 504 and 429 count as retryable. 401 is not listed here; OAuthMaxRetries governs
    /// it.
    /// </summary>
    public System.Net.HttpStatusCode[] RetryHttpStatuses { get; set; } =
    [
        System.Net.HttpStatusCode.BadGateway,
        System.Net.HttpStatusCode.ServiceUnavailable,
        System.Net.HttpStatusCode.GatewayTimeout,
        System.Net.HttpStatusCode.TooManyRequests
    ];
}
