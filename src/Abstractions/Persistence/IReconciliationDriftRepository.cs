using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Log-vs-materialized drift detector. Assembles the tenant's
/// authoritative event rows + matchings + the invoice materialization, runs
/// the pure ReconciliationDriftEvaluator, and reports finding codes only —
/// never amounts/vendors. The LEFT JOIN deliberately keeps unmatched
/// observations visible (accounting state, not financial amounts).
/// </summary>
public interface IReconciliationDriftRepository
{
    /// <summary>
    /// Reports finding codes only, never amounts or vendors, and is scoped to one tenant per call.
    /// </summary>
    Task<ReconciliationDriftReport> BuildReportAsync(string tenantId, CancellationToken ct);
}
