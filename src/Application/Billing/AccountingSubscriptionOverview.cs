/*
 * Holds an immutable view of an accounting subscription, with its plans, billing period, capacity
 * and allowed actions, plus verification, resources and usage period that object initializers can
 * set.
 */
namespace PririVel.Application.Billing;

public sealed record AccountingSubscriptionOverview(
    string Status,
    AccountingSubscriptionPlanView? CurrentPlan,
    AccountingSubscriptionPlanView? PendingPlan,
    DateTime? CurrentPeriodStartUtc,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd,
    AccountingSubscriptionCapacityView Capacity,
    IReadOnlyList<AccountingSubscriptionPlanView> Plans,
    bool CanSubscribe,
    bool CanChangePlan,
    bool CanCancel,
    bool CanManagePayment)
{
    /// <summary>
    /// Unless an initializer sets it, verification starts as "None" with both remaining values
    /// null.
    /// </summary>
    public AccountingFirmVerificationView Verification { get; init; }
        = new("None", null, null);

    public IReadOnlyList<AccountingFirmResourceView> Resources { get; init; }
        = Array.Empty<AccountingFirmResourceView>();

    /// <summary>
    /// This has no initializer, so it keeps its type's default value unless set.
    /// </summary>
    public AccountingUsagePeriod UsagePeriod { get; init; }
}
