/*
 * Query options for one tenant's reconciliation chains: a required anchor, optional period and
 * status filters, and paging that defaults to page 1 of 50 rows.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaReconciliationChainFilter
{
    public required string TenantId { get; init; }
    public required EFaturaReconciliationChainAnchor Anchor { get; init; }
    public IReadOnlyList<string>? Periods { get; init; }
    public IReadOnlyList<EFaturaReconciliationChainStatus>? Statuses { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
}
