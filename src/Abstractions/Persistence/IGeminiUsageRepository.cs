/*
 * Declares storage for usage records: record one, or read summaries system-wide or per tenant over
 * a UTC range, or per document with no range.
 */
using PririVel.Domain.Metering;

namespace PririVel.Abstractions.Persistence;

public interface IGeminiUsageRepository
{
    Task RecordAsync(GeminiUsageRecord record, CancellationToken ct);

    /// <summary>System-wide summary.</summary>
    Task<GeminiUsageSummary> GetSummaryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct);

    /// <summary>Per-tenant summary.</summary>
    Task<GeminiUsageSummary> GetSummaryForTenantAsync(string tenantId, DateTime fromUtc, DateTime toUtc, CancellationToken ct);

    /// <summary>Per-document summary.</summary>
    Task<GeminiUsageSummary> GetSummaryForDocumentAsync(Guid documentId, CancellationToken ct);
}
