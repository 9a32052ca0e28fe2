using PririVel.Domain.EFatura;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Read model of the document-first E-Fatura -> Invoice -> Movimento conciliacao view.
/// Read-only and tenant-scoped.
/// </summary>
public interface IEFaturaReconciliationOverviewRepository
{
    /// <summary>
    /// One page of E-Fatura reconciliation chains, filtered and tenant-scoped.
    /// </summary>
    Task<EFaturaReconciliationChainPage> ListChainAsync(
        EFaturaReconciliationChainFilter filter,
        CancellationToken ct);

    /// <summary>
    /// Executive summary over the chains of the given <paramref name="periods"/> (<c>YYYY-MM</c> list).
    /// Tenant-scoped.
    /// </summary>
    Task<EFaturaReconciliationChainSummary> GetChainSummaryAsync(
        string tenantId,
        IReadOnlyList<string> periods,
        CancellationToken ct);
}
