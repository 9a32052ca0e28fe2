/*
 * Immutable records that carry platform plan data: an edit input, a list summary, a detail view
 * and a publish outcome.
 */
using PririVel.Domain.Billing;

namespace PririVel.Application.Platform;

/// <summary>
/// PriceAmount and each limit value in Limits may be null.
/// </summary>
public sealed record PlatformPlanInput(
    decimal? PriceAmount, string Currency, string StripePriceId, string StripePriceIdAnnual,
    IReadOnlyDictionary<string, int?> Limits, string Notes);

public sealed record PlatformPlanSummary(PlanRecord Plan, PlanVersionRecord Current, PlanVersionRecord? Draft, int VersionCount, int Subscribers, int EligibleTenants);

public sealed record PlatformPlanDetail(PlanWithVersions Plan, IReadOnlyDictionary<Guid, int> SubscribersByVersion, IReadOnlyList<PlanLimitDefinition> Schema);

/// <summary>
/// SubscribersAffectedNow is 0 when the caller leaves it out.
/// </summary>
public sealed record PlatformPlanPublishResult(
    PlanVersionRecord Version, bool Purchasable, int SubscribersKeptOnPreviousVersion,
    int SubscribersAffectedNow = 0);
