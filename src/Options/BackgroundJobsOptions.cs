namespace PririVel.Options;

/// <summary>
/// Job queue timing and document-export limits. Retries back off from RetryBaseSeconds, doubling
/// per attempt up to RetryMaxSeconds.
/// </summary>
public sealed class BackgroundJobsOptions
{
    public int LeaseSeconds { get; set; } = 60;
    public int RetryBaseSeconds { get; set; } = 5;
    public int RetryMaxSeconds { get; set; } = 300;
    public int MaxAttempts { get; set; } = 3;
    public int CapabilityFreshnessSeconds { get; set; } = 120;
    public int ExportMaxDocuments { get; set; } = 500;
    public int ExportRetentionDays { get; set; } = 7;
}
