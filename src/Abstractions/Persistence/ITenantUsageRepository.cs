namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Counters are kept per tenant and per yearMonth bucket; each call passes the bucket key.
/// </summary>
public interface ITenantUsageRepository
{
    /// <summary>
    /// Both counts come from one read for the same month.
    /// </summary>
    Task<(int IngestionCount, int ReprocessCount)> GetAsync(string tenantId, string yearMonth, CancellationToken ct);
    /// <summary>
    /// This increment does not check any ceiling; uploads that must respect the hard limit use
    /// TryIncrementIngestionWithinLimitAsync.
    /// </summary>
    Task IncrementIngestionAsync(string tenantId, string yearMonth, int count, CancellationToken ct);
    /// <summary>
    /// Increments without a ceiling check; no reprocess limit is enforced at this layer.
    /// </summary>
    Task IncrementReprocessAsync(string tenantId, string yearMonth, int count, CancellationToken ct);

    /// <summary>
    /// Backstop distinct from the billing cap: atomically increment only when the
    /// hard storage-protection ceiling (Upload:HardLimit) would not be exceeded by
    /// <paramref name="count"/>. True = the upload is within backstop; false = reject.
    /// </summary>
    Task<bool> TryIncrementIngestionWithinLimitAsync(string tenantId, string yearMonth, int count, int hardLimit, CancellationToken ct);
}
