/*
 * Syncs reconciliation enrichment for a single movement line, scoped by tenant and user.
 */
namespace PririVel.Abstractions.Application
{
    public interface IReconciliationEnrichmentService
    {
        Task<ReconciliationEnrichmentResult> SyncForMovementAsync(string tenantId, string userId, Guid movementLineId, CancellationToken ct);
    }
}
