/*
 * Immutable records that pair each resource's usage with an optional limit, mark a usage time
 * window, and group the optional limits that apply.
 */
namespace PririVel.Application.Billing;

public sealed record AccountingFirmResourceView(
    string Key,
    int? Limit,
    int Used)
{
    /// <summary>
    /// Usage equal to the limit does not count as over, and a null limit is never over.
    /// </summary>
    public bool Over => Limit is int limit && Used > limit;
    /// <summary>
    /// Stays null when there is no limit, and never goes below zero: a limit of 5 with 7 used gives
    /// 0.
    /// </summary>
    public int? Remaining => Limit is int limit ? Math.Max(0, limit - Used) : null;
    public bool Available { get; init; } = true;
}

public sealed record AccountingUsagePeriod(
    DateTime StartUtc,
    DateTime EndUtc);

public sealed record AccountingFirmEffectiveLimits(
    int? MaxInternalUsers,
    int? MaxActiveClients,
    int? MaxClientUsers,
    int? MonthlyBankImports,
    int? MonthlyBankLines);
