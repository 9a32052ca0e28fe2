namespace PririVel.Domain.Billing;

/// <summary>
/// The plan of a tenant and its manual user limit override, read from tenant_billing.
/// </summary>
public sealed class TenantBillingInfo
{
    public string? PlanKey { get; set; }
    public int? UserLimit { get; set; }
}

/// <summary>
/// The tenant's direct Stripe subscription as last recorded, with any scheduled plan change.
/// </summary>
public sealed class TenantSubscriptionState
{
    public string? PlanKey { get; set; }
    public string? Status { get; set; }
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public string? StripeSubscriptionId { get; set; }
    public string? PendingPlanKey { get; set; }
    public DateTime? PendingPlanEffectiveUtc { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
}

public sealed class TenantStripeInfo
{
    public string? StripeCustomerId { get; set; }
}
