/*
 * Immutable records hold a client billing plan, its terms without id, interval, status or
 * timestamps, and an assignment carrying its own copy of plan values.
 */
namespace PririVel.Domain.Billing;
public sealed record AccountingClientPlan(
    Guid Id,
    string AccountingTenantId,
    string Name,
    string Description,
    int MonthlyIngestionAllowance,
    decimal? PriceAmount,
    string Currency,
    string BillingInterval,
    bool IsActive,
    int AssignedClientCount,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    /// <summary>
    /// Optional limits are init-only and nullable outside the positional parameters, so they are
    /// set by object initializer, stay null if omitted, and still count in record equality.
    /// </summary>
    public int? MonthlyBankImports { get; init; }
    public int? MonthlyBankLines { get; init; }
    public int? MaxClientUsers { get; init; }
}
public sealed record AccountingClientPlanTerms(
    string Name,
    string Description,
    int MonthlyIngestionAllowance,
    decimal? PriceAmount,
    string Currency)
{
    public int? MonthlyBankImports { get; init; }
    public int? MonthlyBankLines { get; init; }
    public int? MaxClientUsers { get; init; }
}

public sealed record AccountingClientPlanAssignment(
    Guid Id,
    string AccountingRelationshipId,
    Guid ClientPlanId,
    string PlanName,
    int MonthlyIngestionAllowance,
    decimal? PriceAmount,
    string Currency,
    string BillingInterval,
    DateTime AssignedUtc)
{
    /// <summary>
    /// The assignment holds its own copy of these limits, as it does the plan values above.
    /// </summary>
    public int? MonthlyBankImports { get; init; }
    public int? MonthlyBankLines { get; init; }
    public int? MaxClientUsers { get; init; }
}
