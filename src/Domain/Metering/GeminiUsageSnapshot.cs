namespace PririVel.Domain.Metering;

/// <summary>
/// Usage reported for one Gemini call, successful or not, as the usage recorder stores it.
/// </summary>
public sealed record GeminiUsageSnapshot
{
    public string Model { get; init; } = string.Empty;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public int ThinkingTokens { get; init; }
    public int TotalTokens { get; init; }
    public long DurationMs { get; init; }
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
    public GeminiUsageSource UsageSource { get; init; }
}
