/*
 * Plain data records for an accounting firm's configured limits, its current usage and its
 * assigned plan.
 */
using System.Runtime.CompilerServices;

namespace PririVel.Application.Billing;

public sealed record AccountingFirmLimitsView(
    int MaxInternalUsers,
    int MaxActiveClients,
    int MonthlyIngestionCredits,
    int ReprocessCredits);

/// <summary>
/// Usage counterpart of the limits record, with the month's ingestions given as both used and
/// remaining.
/// </summary>
public sealed record AccountingFirmUsageView(
    int InternalUsers,
    int ActiveClients,
    int IngestionsUsedThisMonth,
    int IngestionsRemainingThisMonth);

/// <summary>Code and name of an assigned billing plan.</summary>
public sealed record AccountingFirmAssignedPlan(string Code, string Name);
