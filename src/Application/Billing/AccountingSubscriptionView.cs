/*
 * Records carrying a plan's display fields and a tenant's ingestion-credit totals; the plan's
 * limits sit outside the positional constructor, so callers set them with object initializers and
 * may leave them null.
 */
namespace PririVel.Application.Billing;

/// <summary>Caller-safe catalog shape: no price id, no entitlement flags, no governing version id (ADR 025).</summary>
public sealed record AccountingSubscriptionPlanView(
    string Key,
    string Label,
    string Description,
    decimal? PriceAmount,
    string? Currency,
    int MonthlyIngestionCredits,
    AccountingPlanChangeKind ChangeKind)
{
    public int? MaxActiveClients { get; init; }
    public int? MaxInternalUsers { get; init; }
    public int? MaxClientUsers { get; init; }
    public int? MonthlyBankImports { get; init; }
    public int? MonthlyBankLines { get; init; }
}

/// <summary>
/// A positional record, so all four counts must be given at construction and two instances compare
/// equal by value.
/// </summary>
public sealed record AccountingSubscriptionCapacityView(
    int PurchasedIngestionCredits,
    int UsedIngestionCredits,
    int PoolRemainingIngestionCredits,
    int PoolRemainingReprocessCredits);
