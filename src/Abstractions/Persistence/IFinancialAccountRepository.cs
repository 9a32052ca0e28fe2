/*
 * Declares tenant-scoped storage for financial accounts. It covers lookup by id or external ref,
 * listings that include or exclude inactive accounts, and upsert.
 */
using PririVel.Domain.Financial;

namespace PririVel.Abstractions.Persistence;

public interface IFinancialAccountRepository
{
    Task<FinancialAccount?> GetByIdAsync(string tenantId, Guid accountId, CancellationToken ct);
    Task<FinancialAccount?> GetByExternalRefAsync(string tenantId, string externalRef, CancellationToken ct);
    Task<IReadOnlyList<FinancialAccount>> ListActiveAsync(string tenantId, CancellationToken ct);
    Task<IReadOnlyList<FinancialAccount>> ListByTenantAsync(
        string tenantId,
        bool includeInactive,
        CancellationToken ct);
    Task<FinancialAccount> UpsertAsync(FinancialAccount account, CancellationToken ct);
    /// <summary>
    /// Both Ensure members return a non-nullable account chosen by currency, and the system account
    /// is also chosen by nature.
    /// </summary>
    Task<FinancialAccount> EnsureUnmappedAccountAsync(string tenantId, string currency, CancellationToken ct);
    Task<FinancialAccount> EnsureSystemNatureAccountAsync(string tenantId, string nature, string currency, CancellationToken ct);
    Task<IReadOnlyList<FinancialAccount>> ListForUserAsync(
        string tenantId,
        bool includeInactive,
        CancellationToken ct);
}
