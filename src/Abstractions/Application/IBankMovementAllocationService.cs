using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Persists manual conciliation allocations after service-side multi-rate
    /// invoice-total validation. The service owns the write transaction and rolls
    /// back the full document/event write group if allocations fail validation.
    /// </summary>
    public interface IBankMovementAllocationService
    {
        /// <summary>
        /// Implementations own the write transaction for this call; a failed multi-rate total check
        /// rolls back the whole document and event write group, not just the allocation rows.
        /// </summary>
        Task<PririVel.Application.Invoices.SaveBankMovementAllocationsResult> SaveAllocationsAsync(
            PririVel.Application.Invoices.SaveBankMovementAllocationsRequest request,
            CancellationToken ct);

        /// <summary>
        /// HTTP entry: <paramref name="actorUserId"/> must be a verified portal user.
        /// Ownership enforced via <c>fiscal_bank_movements.bound_company_id</c>.
        /// </summary>
        public Task<PririVel.Application.Invoices.SaveBankMovementAllocationsResult> SaveAllocationsForTenantAsync(
            PririVel.Application.Invoices.SaveBankMovementAllocationsRequest request,
            string actorUserId,
            CancellationToken ct)
        {
            // Default interface body: an implementation that does not override this fails loudly
            // with its concrete type name instead of silently skipping the tenant ownership check.
            throw new System.NotSupportedException(
                $"{GetType().Name} does not implement {nameof(SaveAllocationsForTenantAsync)}.");
        }
    }
}
