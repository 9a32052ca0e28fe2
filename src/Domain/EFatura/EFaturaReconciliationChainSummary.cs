/*
 * Aggregate figures for reconciliation chains: counts per group, a percentage rate and the average
 * absolute amount difference.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaReconciliationChainSummary
{
    public int Total { get; init; }
    public int CompleteCount { get; init; }
    public int PartialCount { get; init; }
    public int IncompleteCount { get; init; }
    public decimal ReconciliationRatePercent { get; init; }
    public decimal AvgAbsoluteDifference { get; init; }
}
