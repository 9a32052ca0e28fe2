/*
 * Follows a firm's own subscription and the client plans it offers, driving the services the way
 * the payment provider's events would. The first test walks the whole subscription: free terms,
 * checkout, a checkout-completed event that binds the subscription, a paid invoice that grants
 * credits, scheduling and resuming non-renewal, and deletion back to free. The second test creates
 * a client plan, assigns it to a sponsored client and reads the resulting capacity from both the
 * firm's and the client's side. It then unassigns the plan and takes it out of use. Hand-built
 * anonymous objects serve as event payloads and go through `_scenario.AccountingEventAsync`.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>A firm's own subscription from checkout to its end, its entitlements, client plans and capacity.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class AccountingSubscriptionJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);

    /// <summary>
    /// Reads the firm's subscription overview in a fresh `WithAsync` scope, so each call sees the
    /// current stored state.
    /// </summary>
    private Task<AccountingSubscriptionOverview> OverviewAsync(string ownerId, string firmId) => _scenario.WithAsync(sp =>
        sp.GetRequiredService<AccountingSubscriptionService>().GetOverviewAsync(ownerId, firmId, CancellationToken.None));

    /// <summary>
    /// Returns only the entitlement's plan name, or null when the service returns no entitlement;
    /// it is evaluated at the current UTC time.
    /// </summary>
    private async Task<string?> EntitlementPlanAsync(string ownerId, string firmId) => (await _scenario.WithAsync(sp =>
        sp.GetRequiredService<AccountingFirmEntitlementService>().GetAsync(ownerId, firmId, DateTime.UtcNow, CancellationToken.None)))?.Plan;

    [Fact]
    public async Task AFirmSubscribesThroughCheckoutAndInvoiceUntilTheSubscriptionEnds()
    {
        var (ownerId, firmId) = await _scenario.NewVerifiedFirmAsync();
        var overview = await OverviewAsync(ownerId, firmId);
        // A firm that has never subscribed starts with status "none" and is allowed to start a
        // checkout.
        Assert.Equal(("none", true), (overview.Status, overview.CanSubscribe));
        Assert.Equal("free", await EntitlementPlanAsync(ownerId, firmId));
        // The free terms hold no client.
        var limit = await Assert.ThrowsAsync<AccountingFirmLimitException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<ManagedClientService>()
            .CreateAsync(ownerId, firmId, "Cliente Lda", Scenario.NewCompanyNif(), TenantEntityType.Company, CancellationToken.None)));
        // A client cannot be created at all under the free terms, and the exception carries the
        // specific limit code.
        Assert.Equal(AccountingFirmLimitCode.ActiveClientLimitReached, limit.Code);

        var subscriptions = (IServiceProvider sp) => sp.GetRequiredService<AccountingSubscriptionService>();
        // An unknown plan key fails with PlanUnavailable before any checkout is started.
        Assert.Equal(AccountingSubscriptionErrorCode.PlanUnavailable, (await Assert.ThrowsAsync<AccountingSubscriptionException>(() =>
            _scenario.WithAsync(sp => subscriptions(sp).StartCheckoutAsync(ownerId, firmId, "no-such-plan", CancellationToken.None)))).Code);
        // A valid checkout returns the session id that the completed-checkout event below must
        // echo.
        var sessionId = await _scenario.WithAsync(sp => subscriptions(sp).StartCheckoutAsync(ownerId, firmId, "firm_standard", CancellationToken.None));
        // Starting the checkout stored the provider customer id on the firm's subscription record;
        // the later events must name the same customer.
        var customerId = (await _scenario.WithAsync(sp => sp.GetRequiredService<IAccountingSubscriptionRepository>().GetAsync(firmId, CancellationToken.None)))!.StripeCustomerId!;
        var subscriptionId = "sub_" + Guid.NewGuid().ToString("N");
        // The metadata ties the completed session to this firm and plan; without the checkout
        // operation marker, the tenant id and the plan key, the event could not be bound to the
        // subscription.
        var bound = await _scenario.AccountingEventAsync("checkout.session.completed", new
        {
            id = sessionId, mode = "subscription", customer = customerId, subscription = subscriptionId,
            metadata = new { accountingSubscriptionOperation = AccountingSubscriptionMetadata.CheckoutOperation, accountingTenantId = firmId, accountingPlanKey = "firm_standard" },
        });
        // Passing the handler's message means a failure shows why the event was not handled.
        Assert.True(bound.Status == BillingWebhookHandleStatus.handled, bound.Message);

        var now = DateTimeOffset.UtcNow;
        // A first invoice for the new subscription, paid in full, whose single line covers the
        // period from one minute ago to one month ahead, so it is current now.
        var invoice = new
        {
            id = "in_" + Guid.NewGuid().ToString("N"), customer = customerId, subscription = subscriptionId, billing_reason = "subscription_create",
            amount_paid = 4900, currency = "eur",
            lines = new { data = new[] { new { price = new { id = "price_FirmStandard01" }, period = new { start = now.AddMinutes(-1).ToUnixTimeSeconds(), end = now.AddMonths(1).ToUnixTimeSeconds() } } } },
        };
        // Paying the first invoice grants 500 ingestion credits.
        Assert.Equal(500, (await _scenario.AccountingEventAsync("invoice.paid", invoice)).GrantedIngestionCredits);
        // Delivering the same invoice id again grants nothing and reports that it was already
        // granted.
        Assert.StartsWith("Invoice already granted", (await _scenario.AccountingEventAsync("invoice.paid", invoice)).Message);

        overview = await OverviewAsync(ownerId, firmId);
        // After the grant the firm is active on firm_standard, holds the 500 purchased credits and
        // may cancel.
        Assert.Equal(("active", "firm_standard", 500, true), (overview.Status, overview.CurrentPlan?.Key, overview.Capacity.PurchasedIngestionCredits, overview.CanCancel));
        Assert.Equal("subscribed", await EntitlementPlanAsync(ownerId, firmId));
        // The subscribed terms allow up to 25 clients, where the free terms allowed none.
        Assert.Contains(overview.Resources, r => r.Key == AccountingFirmResourceKeys.Clients && r.Limit == 25);

        // The stand-in never confirms a cancellation; the provider's own event schedules it.
        Assert.Equal(AccountingSubscriptionErrorCode.ProviderRejected, (await Assert.ThrowsAsync<AccountingSubscriptionException>(() =>
            _scenario.WithAsync(sp => subscriptions(sp).TryScheduleCancellationAsync(ownerId, firmId, CancellationToken.None)))).Code);
        // Builds an active subscription payload whose period ends a month ahead, with or without
        // cancel-at-period-end set.
        var subscription = (bool cancelAtPeriodEnd) => new
        {
            id = subscriptionId, customer = customerId, status = "active", current_period_end = now.AddMonths(1).ToUnixTimeSeconds(), cancel_at_period_end = cancelAtPeriodEnd,
        };
        // The event is stamped one minute after `now` and the deletion event two minutes after, so
        // each later event carries a later time.
        await _scenario.AccountingEventAsync("customer.subscription.updated", subscription(true), now.UtcDateTime.AddMinutes(1));
        // The provider's event has already set cancel-at-period-end, so a new request reports
        // AlreadyScheduled instead of failing.
        Assert.Equal(AccountingCancellationOutcome.AlreadyScheduled,
            await _scenario.WithAsync(sp => subscriptions(sp).TryScheduleCancellationAsync(ownerId, firmId, CancellationToken.None)));
        // Resuming renewal succeeds and clears the flag the event set.
        Assert.True(await _scenario.WithAsync(sp => subscriptions(sp).ResumeRenewalAsync(ownerId, firmId, CancellationToken.None)));
        Assert.False((await OverviewAsync(ownerId, firmId)).CancelAtPeriodEnd);

        // Deleting the subscription ends it, and the entitlement falls back to the free terms.
        var ended = await _scenario.AccountingEventAsync("customer.subscription.deleted", subscription(false), now.UtcDateTime.AddMinutes(2));
        Assert.True(ended.Status == BillingWebhookHandleStatus.handled, ended.Message);
        Assert.Equal("free", await EntitlementPlanAsync(ownerId, firmId));
    }

    [Fact]
    public async Task AClientPlanSetsTheClientsAllowanceAndCapacity()
    {
        // `managed` is a second client of the firm, used at the end as a target for the
        // deactivated plan.
        var (ownerId, firmId, _, managed) = await _scenario.NewFirmWithClientAsync();
        var (clientOwnerId, clientId, relationship) = await _scenario.NewSponsoredOwnedClientAsync(ownerId, firmId);
        var plans = (IServiceProvider sp) => sp.GetRequiredService<AccountingClientPlanService>();
        // The name and currency are padded and the description is empty, to check how creation
        // normalises them.
        var terms = new AccountingClientPlanTerms(" Base ", "", 30, 25m, " eur ") { MaxClientUsers = 1, MonthlyBankImports = 2 };
        var plan = await _scenario.WithAsync(sp => plans(sp).CreateAsync(ownerId, firmId, terms, CancellationToken.None));
        // Creation trims the name, upper-cases the currency and stores the empty description as
        // null.
        Assert.Equal(("Base", "EUR", (string?)null), (plan.Name, plan.Currency, plan.Description));
        // Creating a plan with the same terms a second time is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => _scenario.WithAsync(sp => plans(sp).CreateAsync(ownerId, firmId, terms, CancellationToken.None)));

        await _scenario.WithAsync(async sp => { await plans(sp).AssignAsync(ownerId, firmId, relationship.Id, plan.Id, CancellationToken.None); return 0; });
        Assert.Contains(await _scenario.WithAsync(sp => plans(sp).ListAssignmentsAsync(ownerId, firmId, CancellationToken.None)),
            a => a.AccountingRelationshipId == relationship.Id && a.PlanName == "Base");
        // The plan list counts the one relationship it was just assigned to.
        Assert.Contains(await _scenario.WithAsync(sp => plans(sp).ListAsync(ownerId, firmId, CancellationToken.None)), p => p.Id == plan.Id && p.AssignedClientCount == 1);

        var capacity = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientCapacityService>()
            .GetAsync(ownerId, firmId, relationship.Id, DateTime.UtcNow, CancellationToken.None));
        var resources = capacity.Resources.ToDictionary(r => r.Key);
        // The capacity view of a sponsored client shows the mode and the assigned plan.
        Assert.Equal(("sponsored", "Base"), (capacity.Mode, capacity.Plan?.Name));
        // The plan's 30 documents are the client limit; with none used, all 30 remain.
        Assert.Equal((30, 0, 30), (resources["documents"].ClientLimit, resources["documents"].ClientUsed, resources["documents"].Remaining));
        // The client's owner fills its one seat.
        Assert.Equal((1, 1, "client_quota"), (resources["client_users"].ClientLimit, resources["client_users"].ClientUsed, resources["client_users"].Blocker));
        // The bank import limit comes from MonthlyBankImports in the terms.
        Assert.Equal(2, resources["bank_imports"].ClientLimit);

        var own = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientOwnCapacityService>()
            .GetAsync(clientOwnerId, clientId, DateTime.UtcNow, CancellationToken.None));
        // The client's own view names the same plan.
        Assert.Equal("Base", own!.PlanName);
        // The same full seat is reported as "own_quota" on the client's side, where the firm sees
        // "client_quota".
        Assert.Equal("own_quota", own.Resources.Single(r => r.Key == "client_users").Blocker);
        // The firm owner cannot read the client's own capacity view.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientOwnCapacityService>()
            .GetAsync(ownerId, clientId, DateTime.UtcNow, CancellationToken.None)));

        await _scenario.WithAsync(async sp => { await plans(sp).UnassignAsync(ownerId, firmId, relationship.Id, CancellationToken.None); return 0; });
        // A second unassign finds no assignment and throws.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _scenario.WithAsync(async sp =>
        { await plans(sp).UnassignAsync(ownerId, firmId, relationship.Id, CancellationToken.None); return 0; }));
        // A plan taken out of use is no longer assigned.
        Assert.False((await _scenario.WithAsync(sp => plans(sp).UpdateAsync(ownerId, firmId, plan.Id, terms, false, CancellationToken.None))).IsActive);
        // Assigning the deactivated plan, here to the other client, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.WithAsync(async sp =>
        { await plans(sp).AssignAsync(ownerId, firmId, managed.Id, plan.Id, CancellationToken.None); return 0; }));
    }
}
