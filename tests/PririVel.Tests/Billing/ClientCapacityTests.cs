/*
 * Checks AccountingClientCapacityService.GetAsync for one firm-to-client relationship, with every
 * repository a Stub returning fixed data. The mode and plan name come from the client's open plan
 * assignment. Each resource row pairs a cap from that assignment with usage from the processing
 * allowance, the tenant user count or the bank statement meter.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Options;

namespace PririVel.Tests.Billing;

public class ClientCapacityTests
{
    [Fact]
    public async Task Client_capacity_combines_the_client_plan_caps_with_the_firm_side()
    {
        var now = new DateTime(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);
        var planId = Guid.NewGuid();
        var tenants = Stub<ITenantRepository>.Of(
            ("GetUserRoleAsync", _ => Task.FromResult<TenantUserRole?>(TenantUserRole.user)));
        var relationships = Stub<IAccountingRelationshipRepository>.Of(
            ("ListPortfolioForActorAsync", _ => Task.FromResult<IReadOnlyList<AccountingRelationship>>(
                [new() { Id = "r1", AccountingTenantId = "firm", ClientTenantId = "client" }])));
        // The allowance's two numbers reappear as the documents row's 100 cap and 120 used.
        var processing = Stub<IAccountingProcessingReadRepository>.Of(
            ("GetAllowanceAsync", _ => Task.FromResult(new AccountingClientAllowanceReadModel(100, 120))),
            ("GetPoolAsync", _ => Task.FromResult(new AccountingProcessingPoolReadModel(50, 0))));
        // The open assignment sets MaxClientUsers 5 and MonthlyBankImports 3, and it points at the
        // plan named "Base" that GetAsync returns.
        var plans = Stub<IAccountingClientPlanRepository>.Of(
            ("GetOpenAssignmentAsync", _ => Task.FromResult<AccountingClientPlanAssignment?>(
                new(Guid.NewGuid(), "r1", planId, "Base", 100, null, "EUR", "monthly", now)
                { MaxClientUsers = 5, MonthlyBankImports = 3 })),
            ("GetAsync", _ => Task.FromResult<AccountingClientPlan?>(
                new(planId, "firm", "Base", "", 100, null, "EUR", "monthly", true, 1, now, now))));
        // No handlers are set, so any call on this repository would throw; the expected view is
        // built without it.
        var firms = Stub<IAccountingFirmRepository>.Of();
        var tenantUsers = Stub<ITenantUserRepository>.Of(("CountByTenantAsync", _ => Task.FromResult(2)));
        // The fifth argument selects the usage: when it is "client" the meter reports (3, 40), and
        // for any other value it reports (9, 900).
        var meter = Stub<IBankStatementMeterRepository>.Of(
            ("GetUsageAsync", a => Task.FromResult(a[4] is "client" ? new BankMeterUsage(3, 40) : new BankMeterUsage(9, 900))));
        var subscriptions = Stub<IAccountingSubscriptionRepository>.Of(
            ("GetAsync", _ => Task.FromResult<AccountingSubscription?>(null)));
        var entitlement = new AccountingFirmEntitlementService(firms, subscriptions, tenantUsers,
            Microsoft.Extensions.Options.Options.Create(new AccountingFreePlanOptions()));
        var service = new AccountingClientCapacityService(tenants, relationships, processing, plans, firms,
            tenantUsers, meter, entitlement, subscriptions);

        var view = await service.GetAsync("u1", "firm", "r1", now, default);

        Assert.Equal(("sponsored", "Base"), (view.Mode, view.Plan?.Name));
        // Documents show 120 used against a cap of 100, with the next two values at 0 rather than
        // negative. Client users show 5 capped, 2 used and 3 left. Bank imports use all 3. Bank
        // lines have no cap, so the cap and both following values are null and usage shows 0
        // rather than the meter's 40.
        Assert.Equal(
            [
                new AccountingClientResourceView("documents", 100, 120, 0, 0, "client_quota", true),
                new AccountingClientResourceView("client_users", 5, 2, 3, 3, null, true),
                new AccountingClientResourceView("bank_imports", 3, 3, 0, 0, "client_quota", true),
                new AccountingClientResourceView("bank_lines", null, 0, null, null, null, true),
            ],
            view.Resources);
    }
}
