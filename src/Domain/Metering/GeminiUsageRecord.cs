namespace PririVel.Domain.Metering;

/// <summary>
/// One row of metrics.gemini_usage: the usage of one Gemini call attempt.
/// </summary>
public sealed record GeminiUsageRecord
{
    public Guid Id { get; init; }
    public string TenantId { get; init; } = string.Empty;
    public Guid DocumentId { get; init; }
    public string Operation { get; init; } = string.Empty;
    public int AttemptNumber { get; init; }
    public string Provider { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public int ThinkingTokens { get; init; }
    public int TotalTokens { get; init; }
    public long DurationMs { get; init; }
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
    public GeminiUsageSource UsageSource { get; init; }
    public DateTime OccurredUtc { get; init; }
}
