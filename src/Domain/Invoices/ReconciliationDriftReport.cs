/*
 * Counts that compare legacy matches with N2N allocations for one tenant, including entries found
 * on one side only.
 */
namespace PririVel.Domain.Invoices;

public sealed class ReconciliationDriftReport
{
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time when the report object is constructed.
    /// </summary>
    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public int LegacyActiveMatches { get; set; }
    public int N2NActiveAllocations { get; set; }
    public int LegacyWithoutExactN2N { get; set; }
    public int N2NWithoutLegacy { get; set; }
    public int LegacyMovementsWithoutN2N { get; set; }
    public int N2NMovementsWithoutLegacy { get; set; }
}
