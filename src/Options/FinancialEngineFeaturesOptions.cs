namespace PririVel.Options;

/// <summary>
/// Limits the cutover gate compares a posting window against before the ledger read may be
/// promoted. Rates and drifts are fractions, so 0.05 means 5%.
/// </summary>
public sealed class FinancialEngineFeaturesOptions
{
    public decimal FinancialReadCutoverUnknownRateMax { get; set; } = 0.05m;
    public decimal FinancialReadCutoverUnmappedRateMax { get; set; } = 0.05m;
    public decimal FinancialReadCutoverConfidenceMin { get; set; } = 0.70m;
    public decimal FinancialReadCutoverPostingFailureRateMax { get; set; } = 0.01m;
    public decimal FinancialReadCutoverKpiDriftMax { get; set; } = 0.01m;
}
