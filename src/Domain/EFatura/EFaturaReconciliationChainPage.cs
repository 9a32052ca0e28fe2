/*
 * One page of reconciliation chain rows with the overall total and counts per completeness group;
 * Items defaults to an empty array.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaReconciliationChainPage
{
    public IReadOnlyList<EFaturaReconciliationChainRow> Items { get; init; } = Array.Empty<EFaturaReconciliationChainRow>();
    public int Total { get; init; }
    public int CompleteCount { get; init; }
    public int PartialCount { get; init; }
    public int IncompleteCount { get; init; }
}
