/*
 * Builds bank statement quality metrics for one tenant or for all tenants over a time range. Both
 * public methods fetch one aggregate row from the quality repository; the global query passes null
 * as the tenant. Map copies the counts and derives three rates from them, with zero denominators
 * yielding zero.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Holds raw counts alongside ratios in the range the counts give. The confidence figures are
/// copied from the repository row as they are.
/// </summary>
public sealed class BankStatementQualitySnapshot
{
    public long ProcessedLines { get; set; }
    public long PostedTransactions { get; set; }
    public long UnknownClassifications { get; set; }
    public long UnmappedTransactions { get; set; }
    public long ManualOverrides { get; set; }
    public double UnknownRate { get; set; }
    public double UnmappedAccountRate { get; set; }
    public double ManualOverrideRate { get; set; }
    public double AvgConfidence { get; set; }
    public double MinConfidence { get; set; }
    public double MaxConfidence { get; set; }
}

public sealed class BankStatementQualityService : IBankStatementQualityService
{
    private readonly IBankStatementQualityRepository _quality;

    public BankStatementQualityService(IBankStatementQualityRepository quality)
    {
        _quality = quality;
    }

    public async Task<BankStatementQualitySnapshot> GetTenantSnapshotAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct)
    {
        // A tenant snapshot needs a real tenant, because passing null or blank here would fall
        // through to the all-tenants query.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId is required.");

        var row = await _quality.GetSnapshotAsync(tenantId.Trim(), fromUtc, toUtc, ct);
        return Map(row);
    }

    public async Task<BankStatementQualitySnapshot> GetGlobalSnapshotAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct)
    {
        var row = await _quality.GetSnapshotAsync(null, fromUtc, toUtc, ct);
        return Map(row);
    }

    private static BankStatementQualitySnapshot Map(BankStatementQualitySnapshotRow row)
    {
        // Non-positive totals become 0, and a zero denominator makes every rate 0 instead of
        // dividing by zero. Unknown and unmapped rates are relative to posted transactions, while
        // the manual override rate is relative to processed lines. For example, 40 posted with 6
        // unknown gives 0.15.
        var posted = row.PostedTransactions <= 0 ? 0d : row.PostedTransactions;
        var lines = row.ProcessedLines <= 0 ? 0d : row.ProcessedLines;

        return new BankStatementQualitySnapshot
        {
            ProcessedLines = row.ProcessedLines,
            PostedTransactions = row.PostedTransactions,
            UnknownClassifications = row.UnknownClassifications,
            UnmappedTransactions = row.UnmappedTransactions,
            ManualOverrides = row.ManualOverrides,
            UnknownRate = posted == 0d ? 0d : row.UnknownClassifications / posted,
            UnmappedAccountRate = posted == 0d ? 0d : row.UnmappedTransactions / posted,
            ManualOverrideRate = lines == 0d ? 0d : row.ManualOverrides / lines,
            AvgConfidence = row.AvgConfidence,
            MinConfidence = row.MinConfidence,
            MaxConfidence = row.MaxConfidence
        };
    }
}
