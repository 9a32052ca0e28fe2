/*
 * Declares one asynchronous per-tenant lookup that turns a bank movement's text fields and amount
 * into a counterparty resolution.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementCounterpartyResolver
    {
        /// <summary>
        /// Only tenantId and operationType are non-nullable; the other inputs may be null.
        /// </summary>
        Task<BankStatementCounterpartyResolution> ResolveAsync(
            string tenantId,
            string? description,
            string? rawOrigin,
            string operationType,
            string? movType,
            decimal? amount,
            CancellationToken ct);
    }
}
