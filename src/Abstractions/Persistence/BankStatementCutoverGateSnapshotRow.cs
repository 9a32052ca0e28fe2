/*
 * Plain mutable row of long counters and decimal values with public setters and no logic or
 * validation, so a query mapper or a caller can fill it property by property.
 */
namespace PririVel.Abstractions.Persistence;

public sealed class BankStatementCutoverGateSnapshotRow
{
    public long ProcessedLines { get; set; }
    public long PostableLines { get; set; }
    public long UnpostedPostableLines { get; set; }
    public long PostedTransactions { get; set; }
    public long UnknownClassifications { get; set; }
    public long UnmappedTransactions { get; set; }
    public decimal AvgConfidence { get; set; }
    public decimal LegacyRevenueAbs { get; set; }
    public decimal LedgerRevenueAbs { get; set; }
    public decimal LegacyExpenseAbs { get; set; }
    public decimal LedgerExpenseAbs { get; set; }
}
