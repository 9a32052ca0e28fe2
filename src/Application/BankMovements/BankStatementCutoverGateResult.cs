/*
 * Holds the outcome of one read-cutover gate check over a time window: the computed rates and
 * drifts, plus blocker messages that must be empty for promotion.
 */
namespace PririVel.Application.BankMovements;

public sealed class BankStatementCutoverGateResult
{
    public bool CanPromoteReadCutover { get; set; }
    public DateTimeOffset FromUtc { get; set; }
    public DateTimeOffset ToUtc { get; set; }
    public long ProcessedLines { get; set; }
    public long PostedTransactions { get; set; }
    public decimal UnknownRate { get; set; }
    public decimal UnmappedRate { get; set; }
    public decimal AvgConfidence { get; set; }
    public decimal PostingFailureRate { get; set; }
    public decimal RevenueDriftPercent { get; set; }
    public decimal ExpenseDriftPercent { get; set; }
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; set; } = Array.Empty<string>();
}
