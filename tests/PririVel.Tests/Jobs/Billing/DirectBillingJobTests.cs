/*
 * Exercises a company's direct plan through its billing overview, the plan-change policy and the
 * stored subscription state. Purchases come from `_scenario.CompleteCheckoutAsync`, with optional
 * session id, subscription id and period end. Assignments go through the platform plan service,
 * and provider state arrives through the synchronisation service. The tests show the following
 * rules: a checkout session is fulfilled only once, and a cheaper plan bought mid-period waits as
 * a pending plan. A sponsored company's checkout is held for review, and an older provider event
 * does not overwrite a newer one.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Platform;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>A company's direct plan, its overview and change rules, the provider's events.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class DirectBillingJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);

    /// <summary>
    /// Evaluates a change to `planKey` as the owner role.
    /// </summary>
    private Task<BillingPlanChangeDecision> EvaluateAsync(string tenantId, string ownerId, string? planKey) =>
        _scenario.WithAsync(sp => sp.GetRequiredService<BillingPlanChangePolicyService>()
            .EvaluateAsync(tenantId, ownerId, TenantUserRole.owner, planKey, CancellationToken.None));

    /// <summary>
    /// Reads the stored subscription state, which is null when nothing has been written for the
    /// tenant.
    /// </summary>
    private Task<TenantSubscriptionState?> StateAsync(string tenantId) =>
        _scenario.WithAsync(sp => sp.GetRequiredService<ITenantBillingRepository>().GetSubscriptionStateAsync(tenantId, CancellationToken.None));

    [Fact]
    public async Task TheOverviewAndThePlanChangeRulesFollowThePaidCheckout()
    {
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        var overview = await _scenario.WithAsync(sp => sp.GetRequiredService<BillingOverviewService>().GetAsync(tenantId, ownerId, CancellationToken.None));
        // A free company sees the FREE plan with a hard invoice limit of 15.
        Assert.Equal(("FREE", 15), (overview.CurrentPlan, overview.InvoiceUsage.HardLimit));
        Assert.Contains(overview.Plans, p => p.Key == "essential");

        // Moving from free to a paid plan needs a checkout.
        Assert.Equal(BillingPlanChangeAction.checkout_required, (await EvaluateAsync(tenantId, ownerId, "essential")).Action);
        Assert.Equal("Invalid plan selection.", (await EvaluateAsync(tenantId, ownerId, "no-such-plan")).Message);

        var paid = await _scenario.CompleteCheckoutAsync(tenantId, ownerId, planKey: "essential");
        Assert.True(paid.Status == BillingWebhookHandleStatus.handled, paid.Message);
        overview = await _scenario.WithAsync(sp => sp.GetRequiredService<BillingOverviewService>().GetAsync(tenantId, ownerId, CancellationToken.None));
        // The paid plan raises the hard invoice limit to 40.
        Assert.Equal(("ESSENTIAL", 40), (overview.CurrentPlan, overview.InvoiceUsage.HardLimit));
        // A downgrade off a live paid plan waits 30 days on the current plan.
        var downgrade = await EvaluateAsync(tenantId, ownerId, "free");
        Assert.Equal((BillingPlanChangeAction.blocked, "Downgrades are available after 30 days on the current plan."), (downgrade.Action, downgrade.Message));
    }

    [Fact]
    public async Task ACheckoutOfASponsoredCompanyWaitsForReview()
    {
        // The client company created under a firm is the sponsored company whose checkout is
        // tested.
        var (_, _, clientId, _) = await _scenario.NewFirmWithClientAsync();
        var held = await _scenario.CompleteCheckoutAsync(clientId, null, planKey: "essential");
        Assert.StartsWith("Checkout requires commercial review", held.Message);
        // A held checkout writes no subscription state.
        Assert.Null(await StateAsync(clientId));
    }

    [Fact]
    public async Task APlanAssignedByPlatformAdministrationGovernsTheCompanyUntilRevoked()
    {
        var admin = await _scenario.NewPlatformAdministratorAsync();
        await _scenario.EnsureDirectCatalogAsync(admin);
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        var plans = (IServiceProvider sp) => sp.GetRequiredService<PlatformPlanService>();
        var professional = (await _scenario.WithAsync(sp => plans(sp).ListAsync(admin, PlanAudience.EntrepreneurDirect, CancellationToken.None)))
            .Single(p => p.Plan.Code == "professional").Plan.Id;
        var overview = () => _scenario.WithAsync(sp => sp.GetRequiredService<BillingOverviewService>().GetAsync(tenantId, ownerId, CancellationToken.None));

        // An assignment reason of only whitespace is invalid.
        Assert.Equal(PlatformPlanErrorCode.Invalid, (await Assert.ThrowsAsync<PlatformPlanException>(() => _scenario.WithAsync(sp =>
            plans(sp).AssignAsync(admin, professional, tenantId, " ", CancellationToken.None)))).Code);
        var assigned = await _scenario.WithAsync(sp => plans(sp).AssignAsync(admin, professional, tenantId, "Acordo comercial.", CancellationToken.None));
        Assert.Contains(assigned, a => a.TenantId == tenantId && a.InEffect);
        // While the assignment is in effect, the overview shows PROFESSIONAL with a hard limit of
        // 100.
        Assert.Equal(("PROFESSIONAL", 100), ((await overview()).CurrentPlan, (await overview()).InvoiceUsage.HardLimit));

        await _scenario.WithAsync(sp => plans(sp).RevokeAssignmentAsync(admin, professional, tenantId, "Fim do acordo.", CancellationToken.None));
        // Revoking the assignment returns the company to FREE.
        Assert.Equal("FREE", (await overview()).CurrentPlan);
    }

    [Fact]
    public async Task ACheckoutIsFulfilledOnceAndTheProviderStateDrivesNonRenewal()
    {
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        var sessionId = "cs_" + Guid.NewGuid().ToString("N");
        var subscriptionId = "sub_" + Guid.NewGuid().ToString("N");
        var periodEnd = DateTime.UtcNow.AddMonths(1);
        // A checkout for an unknown plan key is ignored.
        Assert.Equal(BillingWebhookHandleStatus.ignored, (await _scenario.CompleteCheckoutAsync(tenantId, ownerId, planKey: "no-such-plan")).Status);
        // Before any checkout there is no subscription to stop renewing.
        Assert.Equal(DirectSubscriptionNonRenewalStatus.NoActiveSubscription, (await _scenario.WithAsync(sp =>
            sp.GetRequiredService<DirectSubscriptionNonRenewalService>().ScheduleAsync(tenantId, CancellationToken.None))).Status);

        await _scenario.CompleteCheckoutAsync(tenantId, ownerId, planKey: "professional", sessionId: sessionId, subscriptionId: subscriptionId, periodEndUtc: periodEnd);
        // Reusing the same session id, even with another plan, is reported as already fulfilled
        // and does not change the plan.
        var again = await _scenario.CompleteCheckoutAsync(tenantId, ownerId, planKey: "advanced", sessionId: sessionId, subscriptionId: subscriptionId);
        Assert.StartsWith("Checkout already fulfilled", again.Message);
        var state = await StateAsync(tenantId);
        Assert.Equal(("PROFESSIONAL", "active", subscriptionId), (state!.PlanKey, state.Status, state.StripeSubscriptionId));
        // A cheaper plan bought while the subscription runs waits for the period's end.
        await _scenario.CompleteCheckoutAsync(tenantId, ownerId, planKey: "essential", subscriptionId: subscriptionId, periodEndUtc: periodEnd);
        state = await StateAsync(tenantId);
        Assert.Equal(("PROFESSIONAL", "ESSENTIAL"), (state!.PlanKey, state.PendingPlanKey));

        // The stand-in never confirms a schedule: nothing is written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.WithAsync(sp =>
            sp.GetRequiredService<DirectSubscriptionNonRenewalService>().ScheduleAsync(tenantId, CancellationToken.None)));
        Assert.False((await StateAsync(tenantId))!.CancelAtPeriodEnd);

        // The provider's customer.subscription.updated with cancel_at_period_end, then a stale one.
        var at = DateTime.UtcNow;
        // The update with the later time is applied and records cancel-at-period-end.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<DirectSubscriptionStateSynchronizationService>()
            .SynchronizeAsync(subscriptionId, "active", periodEnd, true, "evt_b", at, CancellationToken.None)));
        // An event stamped one minute earlier is stale: it is not applied, so the status does not
        // become "canceled".
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<DirectSubscriptionStateSynchronizationService>()
            .SynchronizeAsync(subscriptionId, "canceled", periodEnd, false, "evt_a", at.AddMinutes(-1), CancellationToken.None)));
        // The flag set by the synchronised event makes a new schedule request report
        // AlreadyScheduled.
        Assert.Equal(DirectSubscriptionNonRenewalStatus.AlreadyScheduled, (await _scenario.WithAsync(sp =>
            sp.GetRequiredService<DirectSubscriptionNonRenewalService>().ScheduleAsync(tenantId, CancellationToken.None))).Status);

        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<DirectSubscriptionNonRenewalService>().ResumeAsync(tenantId, CancellationToken.None)));
        state = await StateAsync(tenantId);
        // Resuming leaves the subscription active and clears cancel-at-period-end.
        Assert.Equal(("active", false), (state!.Status, state.CancelAtPeriodEnd));
    }
}
