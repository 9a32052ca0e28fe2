using System;
using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Tenant-scoped read model for durable bank-movement ↔ fiscal-document reconciliation.
    /// Builds Portico-owned read shapes from reconciliation, allocations, and integration events.
    /// This interface does not expose Add/DRE detail internals to transport, and does not perform
    /// write-side reconciliation or allocation saves.
    /// </summary>
    public interface IBankMovementReconciliationReadService
    {
        /// <summary>
        /// Read-only path; callers needing to save allocations or reconcile must go through the
        /// write-side services, which this interface never reaches.
        /// </summary>
        Task<PririVel.Application.Invoices.BankMovementReconciliationReadResult> GetByMovementAsync(
            string tenantId,
            string userId,
            Guid movementLineId,
            CancellationToken ct);

        /// <summary>
        /// <paramref name="tenantId"/> must be the verified portal tenant.
        /// </summary>
        public Task<PririVel.Application.Invoices.BankMovementReconciliationReadResult> GetByMovementForTenantAsync(
            string tenantId,
            Guid movementLineId,
            CancellationToken ct)
        {
            // Default throws NotSupportedException naming the concrete type, so unsupported
            // tenant-verified reads surface as an explicit failure.
            throw new System.NotSupportedException(
                $"{GetType().Name} does not implement {nameof(GetByMovementForTenantAsync)}.");
        }
    }
}
