/*
 * Checks BillingPlanChangePolicyService.EvaluateAsync, which decides whether a plan change applies
 * at once, needs checkout, is scheduled for the period end or is blocked. The decision draws on
 * the current plan key, the subscription state and the caller's role. Downgrades also depend on
 * time on the current plan and on this month's invoice, user and tenant counts. All of these come
 * from Stub repositories and a fixed clock.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.Billing;

public class PlanChangePolicyTests
{
    private static readonly DateTime Now = new(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The defaults are zero invoices this month, one user and one tenant; the downgrade-limit
    /// cases raise one of these at a time.
    /// </summary>
    private static BillingPlanChangePolicyService Service(
        string currentPlan, TenantSubscriptionState? state, int invoicesThisMonth = 0, int users = 1, int tenants = 1)
    {
        var billing = Stub<ITenantBillingRepository>.Of(
            ("GetBillingAsync", _ => Task.FromResult<TenantBillingInfo>(new() { PlanKey = currentPlan })),
            ("GetSubscriptionStateAsync", _ => Task.FromResult(state!)));
        var usage = Stub<ITenantUsageRepository>.Of(
            ("GetAsync", _ => Task.FromResult((invoicesThisMonth, 0))));
        var tenantUsers = Stub<ITenantUserRepository>.Of(("CountByTenantAsync", _ => Task.FromResult(users)));
        var tenantRepo = Stub<ITenantRepository>.Of(("CountForUserAsync", _ => Task.FromResult(tenants)));
        var resolver = new TenantPlanResolver(billing);
        return new BillingPlanChangePolicyService(
            resolver, billing, usage, new TenantCapacityPolicy(resolver, billing, tenantUsers), tenantRepo,
            utcNowProvider: () => Now);
    }

    /// <summary>
    /// By default the subscription has been on its plan for 60 days, past the 30-day downgrade
    /// wait, and the period ends 10 days after Now.
    /// </summary>
    private static TenantSubscriptionState Subscription(string status, int daysOnPlan = 60) => new()
    {
        Status = status,
        CreatedUtc = Now.AddDays(-daysOnPlan),
        CurrentPeriodEndUtc = Now.AddDays(10),
    };

    /// <summary>
    /// From FREE, choosing free applies at once and choosing a paid plan needs checkout. An unknown
    /// key is invalid. A past-due payment blocks changes, an admin may not downgrade, and after a
    /// paid subscription, even a canceled one, moving back to free is refused.
    /// </summary>
    [Theory]
    [InlineData("FREE", null, "owner", "free", BillingPlanChangeAction.immediate, "Plan set to free.")]
    [InlineData("FREE", null, "owner", "professional", BillingPlanChangeAction.checkout_required, "Checkout required.")]
    [InlineData("PROFESSIONAL", "active", "owner", "advanced", BillingPlanChangeAction.checkout_required, "Checkout required.")]
    [InlineData("PROFESSIONAL", "active", "owner", "nonexistent", BillingPlanChangeAction.blocked, "Invalid plan selection.")]
    [InlineData("PROFESSIONAL", "past_due", "owner", "advanced", BillingPlanChangeAction.blocked, "Plan changes are blocked while a payment is past due.")]
    [InlineData("PROFESSIONAL", "active", "admin", "essential", BillingPlanChangeAction.blocked, "You do not have permission to downgrade this plan.")]
    [InlineData("PROFESSIONAL", "canceled", "owner", "free", BillingPlanChangeAction.blocked, "Downgrade to Free is not allowed after subscribing to a paid plan.")]
    public async Task Evaluate_decides_by_plan_direction_subscription_and_role(
        string current, string? status, string role, string selected, BillingPlanChangeAction action, string message)
    {
        var service = Service(current, status is null ? null : Subscription(status));

        var decision = await service.EvaluateAsync("t1", "u1", Enum.Parse<TenantUserRole>(role), selected, default);

        Assert.Equal((action, message), (decision.Action, decision.Message));
    }

    [Fact]
    public async Task Downgrade_off_a_live_paid_plan_is_scheduled_for_the_period_end()
    {
        var state = Subscription("active");

        // Downgrading from an active paid plan keeps the current plan until CurrentPeriodEndUtc
        // instead of switching now.
        var decision = await Service("PROFESSIONAL", state).EvaluateAsync("t1", "u1", TenantUserRole.owner, "essential", default);

        Assert.Equal(BillingPlanChangeAction.schedule_downgrade, decision.Action);
        Assert.Equal(state.CurrentPeriodEndUtc, decision.EffectiveUtc);
        Assert.Equal("essential", decision.SelectedPlan.Key);
    }

    /// <summary>
    /// Each row reads: days on plan, invoices this month, users, tenants. The first row is only 10
    /// days in. Each other row raises one usage figure above what essential allows. The caller is
    /// superowner, and the messages show the block comes from timing or usage.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 1, 1, "Downgrades are available after 30 days on the current plan.")]
    [InlineData(60, 41, 1, 1, "Downgrade blocked: current usage exceeds the target plan limits.")]
    [InlineData(60, 0, 2, 1, "Downgrade blocked: current usage exceeds the target plan limits.")]
    [InlineData(60, 0, 1, 2, "Downgrade blocked: current usage exceeds the target plan limits.")]
    public async Task Downgrade_is_refused_too_soon_or_above_the_target_limits(
        int daysOnPlan, int invoices, int users, int tenants, string message)
    {
        var service = Service("PROFESSIONAL", Subscription("active", daysOnPlan), invoices, users, tenants);

        var decision = await service.EvaluateAsync("t1", "u1", TenantUserRole.superowner, "essential", default);

        Assert.Equal((BillingPlanChangeAction.blocked, message), (decision.Action, decision.Message));
    }
}
