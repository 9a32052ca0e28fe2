/*
 * Builds a reconciliation drift report for one tenant asynchronously.
 */
namespace PririVel.Abstractions.Application
{
    public interface IReconciliationDriftService
    {
        Task<ReconciliationDriftReportResult> BuildReportAsync(string tenantId, CancellationToken ct);
    }
}
