using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Delivery;

/// <summary>
/// Evaluates whether a given tenant is eligible to access webhook-related features.
///
/// Eligibility rules (evaluated in order):
///   1. SelfEmployed tenants are always denied.
///   2. ESSENTIAL, PROFESSIONAL, or ADVANCED plan → Allow (no trial mode).
///   3. Any other plan → Allow while within the 30-day window from tenant.CreatedUtc;
///      Allow with IsTrialActive=true.
///   4. After the 30-day window has expired → Deny.
///
/// Entitlement is evaluated at request time against tenant.CreatedUtc rather than
/// a stored end date.
/// </summary>
public sealed class WebhookFeatureGate : IWebhookFeatureGate
{
    private static readonly TimeSpan TrialWindow = TimeSpan.FromDays(30);

    private readonly ITenantBillingRepository _billing;
    private readonly ITenantRepository _tenants;

    public WebhookFeatureGate(ITenantBillingRepository billing, ITenantRepository tenants)
    {
        _billing = billing;
        _tenants = tenants;
    }

    public async Task<WebhookFeatureGateResult> EvaluateAsync(string tenantId, CancellationToken ct)
    {
        var tenant = await _tenants.GetByIdAsync(tenantId, ct);
        // An unknown tenant is not denied here; it goes on to the plan check.
        if (tenant?.EntityType == TenantEntityType.SelfEmployed)
        {
            return WebhookFeatureGateResult.Deny("webhooks_not_available_for_self_employed");
        }

        var billing = await _billing.GetBillingAsync(tenantId, ct);
        // A missing billing row is passed to Normalize as null; the result then has to fail the
        // plan check to fall into the trial branch.
        var planKey = BillingPlans.Normalize(billing?.PlanKey);

        if (IsEligiblePlan(planKey))
        {
            return WebhookFeatureGateResult.Allow(isTrial: false);
        }

        // With no tenant the creation time is taken as now, so an unknown tenant is always inside
        // the trial window.
        var createdUtc = tenant?.CreatedUtc ?? DateTimeOffset.UtcNow;
        var expiresAt = createdUtc.Add(TrialWindow);
        // The end bound is inclusive, so access is still allowed at exactly 30 days after
        // creation.
        if (DateTimeOffset.UtcNow <= expiresAt)
        {
            return WebhookFeatureGateResult.Allow(isTrial: true);
        }

        return WebhookFeatureGateResult.Deny(
            "webhook_trial_expired:upgrade_to_essential_or_above");
    }

    private static bool IsEligiblePlan(string planKey) =>
        planKey is "ESSENTIAL" or "PROFESSIONAL" or "ADVANCED";
}
