/*
 * Decides how a tenant's requested plan change should proceed, returning the action, a user-facing
 * message, the current plan key and the resolved target plan. EvaluateAsync resolves the current
 * plan and the selected plan, then checks in order: past-due status, then the paid-plan downgrade
 * rules, then a Free target, and otherwise requires checkout. A downgrade from a paid plan with an
 * active-like subscription is either blocked or scheduled for the end of the current billing
 * period, after role, 30-day and usage checks. The clock is injectable, so the time-based rules
 * can be driven by a fixed provider.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>
/// Outcome kinds of EvaluateAsync; only schedule_downgrade also carries an effective time.
/// </summary>
public enum BillingPlanChangeAction
{
    schedule_downgrade,
    blocked,
    immediate,
    checkout_required
}

/// <summary>
/// EffectiveUtc is set only for schedule_downgrade, to the current billing period end; every other
/// outcome leaves it null.
/// </summary>
public sealed record BillingPlanChangeDecision(
    BillingPlanChangeAction Action,
    string Message,
    string CurrentPlanKey,
    PlanInfo SelectedPlan,
    DateTime? EffectiveUtc = null);

public sealed class BillingPlanChangePolicyService
{
    private readonly TenantPlanResolver _planResolver;
    private readonly ITenantBillingRepository _billingRepo;
    private readonly ITenantUsageRepository _usageRepo;
    private readonly TenantCapacityPolicy _capacityPolicy;
    private readonly ITenantRepository _tenantRepo;
    private readonly IPlanPolicyProvider _planPolicies;
    /// <summary>
    /// Clock for the monthly usage key, the 30-day downgrade window and the period-end check.
    /// </summary>
    private readonly Func<DateTime> _utcNowProvider;

    public BillingPlanChangePolicyService(
        TenantPlanResolver planResolver,
        ITenantBillingRepository billingRepo,
        ITenantUsageRepository usageRepo,
        TenantCapacityPolicy capacityPolicy,
        ITenantRepository tenantRepo,
        IPlanPolicyProvider? planPolicies = null,
        Func<DateTime>? utcNowProvider = null)
    {
        _planResolver = planResolver;
        _billingRepo = billingRepo;
        _usageRepo = usageRepo;
        _capacityPolicy = capacityPolicy;
        _tenantRepo = tenantRepo;
        _planPolicies = planPolicies ?? new PlanPolicyProvider();
        _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
    }

    public async Task<BillingPlanChangeDecision> EvaluateAsync(
        string tenantId,
        string userId,
        TenantUserRole? requesterRole,
        string? selectedPlanKey,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId)) throw new ArgumentException("Tenant id is required.", nameof(tenantId));
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("User id is required.", nameof(userId));

        var currentPlan = await _planResolver.GetPlanAsync(tenantId, ct);
        // Only offered plans can be chosen as new targets, matched case-insensitively; a blank or
        // unknown key finds no match.
        var offeredPlan = _planPolicies.Offered.FirstOrDefault(p => string.Equals(p.Key, selectedPlanKey, StringComparison.OrdinalIgnoreCase));
        // A plan missing from Offered is still found in All when its key equals the current plan,
        // so a tenant can re-select a plan that is not offered.
        var legacyPlan = string.Equals(selectedPlanKey, currentPlan, StringComparison.OrdinalIgnoreCase)
            ? _planPolicies.All.FirstOrDefault(p => string.Equals(p.Key, selectedPlanKey, StringComparison.OrdinalIgnoreCase))
            : null;
        var selectedPlan = offeredPlan ?? legacyPlan;
        // Invalid selections are reported against Free, not against the tenant's real current
        // plan.
        if (string.IsNullOrWhiteSpace(selectedPlanKey) || selectedPlan is null)
        {
            return BuildBlocked(BillingPlans.Free, _planPolicies.Get(BillingPlans.Free), "Invalid plan selection.");
        }

        var state = await _billingRepo.GetSubscriptionStateAsync(tenantId, ct);
        // Re-selecting the current plan is not a change, so it skips the past-due and downgrade
        // checks and falls through to the Free or checkout outcomes.
        var isChange = !string.Equals(selectedPlan.Key, currentPlan, StringComparison.OrdinalIgnoreCase);
        var isDowngrade = isChange && IsDowngrade(currentPlan, selectedPlan.Key);

        // Past-due status blocks only real changes.
        if (isChange && IsPastDue(state))
        {
            return BuildBlocked(currentPlan, selectedPlan, "Plan changes are blocked while a payment is past due.");
        }

        // Downgrades that fail any of these three conditions skip scheduling and fall through to
        // the Free or checkout branches below.
        if (isDowngrade && IsPaidPlan(currentPlan) && IsSubscriptionActive(state))
        {
            // The checks run in this order, so the message reports the first failure, and the
            // usage queries run only after the role and age checks pass.
            if (!IsOwnerOrSuperOwner(requesterRole))
            {
                return BuildBlocked(currentPlan, selectedPlan, "You do not have permission to downgrade this plan.");
            }

            if (IsDowngradeTooSoon(state))
            {
                return BuildBlocked(currentPlan, selectedPlan, "Downgrades are available after 30 days on the current plan.");
            }

            if (await IsUsageAbovePlanAsync(tenantId, userId, selectedPlan, ct))
            {
                return BuildBlocked(currentPlan, selectedPlan, "Downgrade blocked: current usage exceeds the target plan limits.");
            }

            // IsSubscriptionActive accepts a null period end, so this guard keeps a scheduled
            // downgrade from having no effective date.
            var effective = state?.CurrentPeriodEndUtc;
            if (effective is null)
            {
                return BuildBlocked(currentPlan, selectedPlan, "Cannot schedule a downgrade without an active billing period.");
            }

            return new BillingPlanChangeDecision(
                BillingPlanChangeAction.schedule_downgrade,
                "Downgrade scheduled for the next billing cycle.",
                currentPlan,
                selectedPlan,
                state!.CurrentPeriodEndUtc);
        }

        // Any move to Free from another plan is blocked, even when no subscription is active.
        if (string.Equals(selectedPlan.Key, BillingPlans.Free, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(currentPlan, BillingPlans.Free, StringComparison.OrdinalIgnoreCase))
            {
                return BuildBlocked(currentPlan, selectedPlan, "Downgrade to Free is not allowed after subscribing to a paid plan.");
            }

            return new BillingPlanChangeDecision(
                BillingPlanChangeAction.immediate,
                $"Plan set to {selectedPlan.Key}.",
                currentPlan,
                selectedPlan);
        }

        // Every remaining selection, including re-selecting the current paid plan, goes to
        // checkout.
        return new BillingPlanChangeDecision(
            BillingPlanChangeAction.checkout_required,
            "Checkout required.",
            currentPlan,
            selectedPlan);
    }

    private BillingPlanChangeDecision BuildBlocked(string currentPlanKey, PlanInfo selectedPlan, string message)
    {
        return new BillingPlanChangeDecision(
            BillingPlanChangeAction.blocked,
            message,
            currentPlanKey,
            selectedPlan);
    }

    /// <summary>
    /// Compares list prices from All; a strictly lower price is a downgrade, equal prices are not,
    /// and the result is false if either key is missing from All.
    /// </summary>
    private bool IsDowngrade(string currentPlanKey, string selectedPlanKey)
    {
        var currentPlan = _planPolicies.All.FirstOrDefault(p => string.Equals(p.Key, currentPlanKey, StringComparison.OrdinalIgnoreCase));
        var targetPlan = _planPolicies.All.FirstOrDefault(p => string.Equals(p.Key, selectedPlanKey, StringComparison.OrdinalIgnoreCase));
        if (currentPlan is null || targetPlan is null) return false;
        return targetPlan.PriceEur < currentPlan.PriceEur;
    }

    private async Task<bool> IsUsageAbovePlanAsync(
        string tenantId,
        string userId,
        PlanInfo targetPlan,
        CancellationToken ct)
    {
        // Usage is read for the injected clock's current month, keyed in yyyy-MM form.
        var ym = $"{_utcNowProvider():yyyy-MM}";
        var (invoices, reprocesses) = await _usageRepo.GetAsync(tenantId, ym, ct);
        // Invoices plus reprocesses count against InvoiceHard, and reprocesses alone against
        // ReprocessHard; e.g. 80 invoices and 30 reprocesses against an InvoiceHard of 100 gives
        // 110 > 100, so the downgrade is blocked.
        if (invoices + reprocesses > targetPlan.InvoiceHard) return true;
        if (reprocesses > targetPlan.ReprocessHard) return true;

        // Called with zero additional users; only CurrentCount from the result is used.
        var usersCheck = await _capacityPolicy.CanAddUsersAsync(tenantId, userId, 0, ct);
        if (usersCheck.CurrentCount > targetPlan.UserHard) return true;

        // Counts tenants for the requesting user, not for the tenant, and compares that count with
        // MaxTenants.
        var tenantCount = await _tenantRepo.CountForUserAsync(userId, ct);
        if (tenantCount > targetPlan.MaxTenants) return true;

        return false;
    }

    /// <summary>
    /// Null, blank or Free keys are unpaid; any other key, even an unknown one, counts as paid.
    /// </summary>
    private static bool IsPaidPlan(string planKey)
    {
        return !string.IsNullOrWhiteSpace(planKey) &&
               !string.Equals(planKey, BillingPlans.Free, StringComparison.OrdinalIgnoreCase);
    }

    private DateTime UtcNow()
    {
        return _utcNowProvider();
    }

    private bool IsDowngradeTooSoon(TenantSubscriptionState? state)
    {
        // Missing state or creation time never makes a downgrade too soon.
        if (state?.CreatedUtc is null) return false;
        // Creation strictly within the last 30 days is too soon: created 29 days ago blocks, and
        // created exactly 30 days ago does not.
        return state.CreatedUtc > UtcNow().AddDays(-30);
    }

    private bool IsSubscriptionActive(TenantSubscriptionState? state)
    {
        if (state is null) return false;

        var status = state.Status?.ToLowerInvariant();
        // past_due and unpaid count as active here; past_due changes never reach this check
        // because they are blocked earlier.
        if (status != "active" && status != "trialing" && status != "past_due" && status != "unpaid")
        {
            return false;
        }
        // A missing period end counts as active; otherwise the period must end strictly after now.
        if (state.CurrentPeriodEndUtc is null) return true;
        return state.CurrentPeriodEndUtc > UtcNow();
    }

    private static bool IsPastDue(TenantSubscriptionState? state)
    {
        // Case-insensitive, and a null state or status is not past due.
        return string.Equals(state?.Status, "past_due", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOwnerOrSuperOwner(TenantUserRole? role)
    {
        // A null role matches neither, so the requester cannot downgrade.
        return role == TenantUserRole.owner || role == TenantUserRole.superowner;
    }
}
