/*
 * Integration tests of closing a tenant. A closure needs a one-use re-authentication token from
 * the owner's password, and it must get past the billing step. It then ends the firm's client
 * relationships, notifies both sides and marks the tenant inactive. Until the reactivation
 * deadline the owner may reactivate. The closure-maintenance task sends reminders and makes the
 * closure final once the deadline has passed. Deadlines are moved by writing the tenant_closures
 * row directly. Other tests cover a paying firm whose billing step fails and a non-owner who is
 * refused.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Application.Identity;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Tenant closure (re-authentication, closure, notifications, maintenance, activity gate).</summary>
[Collection(DatabaseCollection.Name)]
public sealed class ClosureJobTests(AppFixture app)
{
    /// <summary>
    /// Helpers for firms, clients and scoped service calls.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task AFirmClosesItsAccountCutsItsClientsOffIsRemindedAndTheClosureBecomesFinal()
    {
        var (ownerId, firmId, clientOwnerId, clientEmail, clientId, relationship) = await _scenario.NewFirmWithOwnedClientAsync();
        // The firm has already cancelled its subscription at the provider (the billing stand-in never confirms one itself).
        var subscriptionId = (await _scenario.WithAsync(sp => sp.GetRequiredService<IAccountingSubscriptionRepository>().GetAsync(firmId, default)))!.StripeSubscriptionId!;
        // A subscription-update event with a fresh id, active, with the period ending a month on
        // and a true flag. It is fed in as if the provider had sent it.
        var cancelled = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingSubscriptionWebhookService>().HandleAsync(new AccountingSubscriptionEvent(
            "evt_" + Guid.NewGuid().ToString("N"), "customer.subscription.updated", DateTime.UtcNow,
            Subscription: new AccountingSubscriptionChangedPayload(subscriptionId, "cus", "active", DateTime.UtcNow.AddMonths(1), true)), default));
        Assert.Equal(BillingWebhookHandleStatus.handled, cancelled.Status);
        // The firm has a single user, its owner, whose address the closure emails go to.
        var ownerEmail = (await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetDetailAsync(firmId, ownerId, default)))!.Users.Single().Email;
        var closures = (IServiceProvider sp) => sp.GetRequiredService<TenantClosureService>();
        var reauthenticate = (string password) => _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(ownerId, password, default));
        var active = (string tenantId) => _scenario.WithAsync(sp => sp.GetRequiredService<TenantActivityGate>().IsActiveAsync(tenantId, default));

        // Before closing, the impact shows one member and one client with access.
        Assert.Equal((1, 1), await _scenario.WithAsync(async sp => { var i = await closures(sp).GetImpactAsync(firmId, ownerId, default); return (i.Members, i.ClientsWithAccess); }));
        // A wrong password gives no token rather than throwing.
        Assert.Null(await reauthenticate("wrong password"));
        var token = await reauthenticate(Scenario.Password);
        // The reason "  A fechar.  " is stored trimmed as "A fechar.". Billing reports "already"
        // because the subscription was cancelled before, and the one relationship is listed as
        // ended.
        var closure = await _scenario.WithAsync(sp => closures(sp).RequestAsync(firmId, ownerId, "  A fechar.  ", token, default));
        Assert.Equal(("A fechar.", "already", true, relationship.Id), (closure.Reason, closure.Steps.AccountingBilling, closure.Steps.Notified, closure.Steps.EndedRelationshipIds!.Single()));
        Assert.Equal("A conta foi encerrada em Fiscal Records", app.LastEmailTo(ownerEmail)!["Subject"]!.GetValue<string>());
        Assert.Equal("A sua contabilidade encerrou a conta em Fiscal Records", app.LastEmailTo(clientEmail)!["Subject"]!.GetValue<string>());
        // The activity gate reports the closed firm as inactive.
        Assert.False(await active(firmId));
        // The client no longer sees an active relationship with the firm.
        Assert.Empty(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingRelationshipApprovalService>().ListActiveForClientAsync(clientId, clientOwnerId, default)));
        // The re-authentication token is spent.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => closures(sp).RequestAsync(firmId, ownerId, null, token, default)));

        // Reactivating within the deadline restores the gate and emails the owner.
        await _scenario.DoAsync(sp => closures(sp).ReactivateAsync(firmId, ownerId, default));
        Assert.True(await active(firmId));
        Assert.Equal("A conta foi reativada em Fiscal Records", app.LastEmailTo(ownerEmail)!["Subject"]!.GetValue<string>());

        // Closed again; ten days before the deadline the maintenance run sends the 14-day reminder, and past it the closure is final.
        var second = await _scenario.WithAsync(async sp => await closures(sp).RequestAsync(firmId, ownerId, null, await reauthenticate(Scenario.Password), default));
        // (The start's worker runs the same task every 30 seconds, so the effects are checked, not the counts.)
        await MoveDeadlineAsync(second.Id, TimeSpan.FromDays(10));
        // Run twice on purpose: a repeated run after the 14-day reminder must not change the
        // result checked below.
        await RunClosureMaintenanceAsync();
        await RunClosureMaintenanceAsync();
        var reminded = await _scenario.WithAsync(sp => closures(sp).GetOpenAsync(firmId, default));
        // With the deadline 10 days away, only the 14-day reminder has been sent, not the 3-day
        // one.
        Assert.Equal((true, null), (reminded!.Steps.Reminder14Sent, reminded.Steps.Reminder3Sent));
        Assert.Equal("A reativação da conta termina em breve em Fiscal Records", app.LastEmailTo(ownerEmail)!["Subject"]!.GetValue<string>());
        // A deadline one minute in the past lets the next run make the closure final.
        await MoveDeadlineAsync(second.Id, TimeSpan.FromMinutes(-1));
        await RunClosureMaintenanceAsync();
        Assert.Null(await _scenario.WithAsync(sp => closures(sp).GetOpenAsync(firmId, default)));
        Assert.Equal(TenantClosureState.Closed, await _scenario.WithAsync(sp => closures(sp).GetStateAsync(firmId, default)));
        // A final closure can no longer be reactivated.
        await Assert.ThrowsAsync<TenantClosureConflictException>(() => _scenario.DoAsync(sp => closures(sp).ReactivateAsync(firmId, ownerId, default)));
    }

    [Fact]
    public async Task APayingFirmsClosureStopsAtTheProviderStaysOpenAndKeepsItsClientsOutOfReach()
    {
        var (ownerId, firmId, clientId, relationship) = await _scenario.NewFirmWithClientAsync();
        // A valid token, so the failure below comes from billing and not from authentication.
        var token = await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(ownerId, Scenario.Password, default));

        // The billing stand-in never confirms the cancellation at the end of the period.
        await Assert.ThrowsAsync<AccountingSubscriptionException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<TenantClosureService>()
            .RequestAsync(firmId, ownerId, null, token, default)));
        var open = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantClosureService>().GetOpenAsync(firmId, default));
        // The closure stays open with billing steps "none" and null, since the provider never
        // confirmed.
        Assert.Equal(("none", null), (open!.Steps.DirectBilling, open.Steps.AccountingBilling));
        // The relationship itself is still Active.
        Assert.Equal(AccountingRelationshipStatus.Active, (await _scenario.WithAsync(sp => sp.GetRequiredService<IAccountingRelationshipRepository>().GetByIdAsync(relationship.Id, default)))!.Status);
        // Even so, the firm owner cannot reach the client while the closure is open.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<DelegatedTenantAccessService>().FindActiveAccessAsync(ownerId, clientId, AccountingCapability.DocumentsRead, default)));
    }

    [Fact]
    public async Task OnlyAnOwnerMayCloseAnAccount()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.NewCompanyAsync(ownerId);
        var (strangerId, _) = await _scenario.NewUserAsync();
        // The stranger's own password gives a valid token, but the token does not make them the
        // owner.
        var token = await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(strangerId, Scenario.Password, default));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<TenantClosureService>()
            .RequestAsync(tenantId, strangerId, null, token, default)));
        // The refused request leaves the company active.
        Assert.Equal(TenantClosureState.Active, await _scenario.WithAsync(sp => sp.GetRequiredService<TenantActivityGate>().GetStateAsync(tenantId, default)));
    }

    /// <summary>
    /// Finds the maintenance task by the name "tenant_closures"; Single throws if none or more than
    /// one is registered.
    /// </summary>
    private Task<int> RunClosureMaintenanceAsync() => _scenario.WithAsync(sp =>
        sp.GetServices<IJobMaintenanceTask>().Single(t => t.Name == "tenant_closures").RunAsync(default));

    /// <summary>Time passing: the open closure's reactivation deadline is moved to now plus the offset.</summary>
    private async Task MoveDeadlineAsync(Guid closureId, TimeSpan fromNow)
    {
        // The reactivation deadline is written directly: now plus the offset.
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // For example, 10 days ahead falls within the 14-day reminder window, and minus one minute
        // puts the deadline in the past.
        await connection.ExecuteAsync("update tenant_closures set reactivate_until_utc = @Until where id = @Id",
            new { Id = closureId, Until = DateTimeOffset.UtcNow + fromNow });
    }
}
