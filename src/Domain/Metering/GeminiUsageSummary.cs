namespace PririVel.Domain.Metering;

/// <summary>
/// Aggregate of metrics.gemini_usage rows over a range. The sums and the average are null when no
/// row matched.
/// </summary>
public sealed record GeminiUsageSummary
{
    public int Calls { get; init; }
    public int SuccessfulCalls { get; init; }
    public int FailedCalls { get; init; }
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? ThinkingTokens { get; init; }
    public long? TotalTokens { get; init; }
    public double? AverageDurationMs { get; init; }
}
