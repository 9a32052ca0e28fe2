namespace PririVel.Abstractions.Persistence;

/// <summary>Billing period for a firm-tenant meter.</summary>
public sealed record BankMeterPeriod(DateTime StartUtc, DateTime EndUtc);

/// <summary>Imports and lines consumed in the period.</summary>
public sealed record BankMeterUsage(int Imports, int Lines);

/// <summary>Optional per-client caps for the firm-tenant.</summary>
public sealed record BankClientLimits(int? MaxImports, int? MaxLines);

/// <summary>Billing dimension and period for a meter event.</summary>
public sealed record BankMeterAttribution(
    string FirmTenantId,
    DateTime PeriodStartUtc,
    int? MeteredLines);

/// <summary>
/// Quality counters for processed statement lines; AvgConfidence, MinConfidence and MaxConfidence
/// are doubles here, while the cutover snapshot uses decimal.
/// </summary>
public sealed class BankStatementQualitySnapshotRow
{
    public long ProcessedLines { get; set; }
    public long PostedTransactions { get; set; }
    public long UnknownClassifications { get; set; }
    public long UnmappedTransactions { get; set; }
    public long ManualOverrides { get; set; }
    public double AvgConfidence { get; set; }
    public double MinConfidence { get; set; }
    public double MaxConfidence { get; set; }
}
