using System.Threading;
using System.Threading.Tasks;
using System;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    /// <summary>Explicit reconciliation commands check definitive closure before write.</summary>
    public interface IInvoiceReconciliationCommandService
    {
        /// <summary>
        /// Saves an allocation. Returns null on success (fail-closed).
        /// Returns a failure result when the invoice definitive date falls within
        /// a closed/reconciled period. The transport layer maps non-null to HTTP 409.
        /// </summary>
        Task<InvoiceReconciliationCommandResult> SaveAsync(
            string tenantId,
            string userId,
            Guid invoiceId,
            Guid movementLineId,
            CancellationToken ct);

        /// <summary>
        /// Clears the invoice's allocation; ClearAllocationAsync instead removes a single
        /// allocation row without wiping others on the movement line.
        /// </summary>
        Task<bool> ClearAsync(
            string tenantId,
            string userId,
            Guid invoiceId,
            CancellationToken ct);

        /// <summary>
        /// Removes one allocation row and syncs movement / invoice summary
        /// statuses without wiping other allocations on the same movement line.
        /// </summary>
        Task<bool> ClearAllocationAsync(
            string tenantId,
            string userId,
            Guid invoiceId,
            Guid allocationId,
            CancellationToken ct)
        {
            // Default throws, so only services that override this can remove one allocation;
            // callers should expect NotSupportedException otherwise.
            throw new NotSupportedException(
                "Clearing a specific allocation is not supported by this service.");
        }
    }
}
