/*
 * Checks three credit services over in-memory ledgers built from Stub repositories: processing
 * credits, user capacity credits and tenant creation credits. Balances add up active grants and
 * skip negative ones. A spend draws across several grants in a fixed order and records one
 * consumption per grant it touches. A spend is refused outright, consuming nothing, when the total
 * available is short. Tenant creation spends a slot only when the new workspace takes the owner
 * beyond the plan's limit.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;

namespace PririVel.Tests.Billing;

public class CreditBalanceTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each grant was issued a day before Now and expires expiresInDays after Now, so a positive
    /// day count makes it active.
    /// </summary>
    private static ProcessingCreditGrant Grant(ProcessingCreditTargetType target, int ingestion, int reprocess, int expiresInDays) => new()
    {
        Id = Guid.NewGuid(), TargetType = target, RemainingIngestionCredits = ingestion,
        RemainingReprocessCredits = reprocess, ExpiresUtc = Now.AddDays(expiresInDays), GrantedUtc = Now.AddDays(-1)
    };

    /// <summary>
    /// The ledger changes the shared grant objects. TryConsumeAsync finds the grant by the Guid in
    /// its first argument, subtracts the quantity in its third argument from ingestion credits and
    /// always reports success. Each consumption record is appended to log.
    /// </summary>
    private static IProcessingCreditsRepository Ledger(List<ProcessingCreditGrant> grants, List<ProcessingCreditConsumption> log) =>
        Stub<IProcessingCreditsRepository>.Of(
            ("ListActiveGrantsAsync", _ => Task.FromResult<IReadOnlyList<ProcessingCreditGrant>>(grants.ToList())),
            ("TryConsumeAsync", a =>
            {
                var grant = grants.Single(g => g.Id == (Guid)a[0]!);
                var quantity = (int)a[2]!;
                grant.RemainingIngestionCredits -= quantity;
                return Task.FromResult(true);
            }),
            ("InsertConsumptionAsync", a => { log.Add((ProcessingCreditConsumption)a[0]!); return Task.CompletedTask; }));

    [Fact]
    public async Task Processing_balance_adds_user_and_tenant_buckets_and_ignores_negative_grants()
    {
        var grants = new List<ProcessingCreditGrant>
        {
            Grant(ProcessingCreditTargetType.user, 3, 1, 5),
            Grant(ProcessingCreditTargetType.tenant, 10, 2, 5),
            Grant(ProcessingCreditTargetType.tenant, -4, -4, 5),
        };

        var balance = await new ProcessingCreditsService(Ledger(grants, []), () => Now)
            .GetAvailableBalanceAsync("t1", "u1", default);

        // Ingestion 13 is 3 user credits plus 10 tenant credits, and reprocess 3 is 1 plus 2. The
        // last four values split those totals by bucket, and the -4 grant adds nothing.
        Assert.Equal(new ProcessingCreditBalance(13, 3, 3, 10, 1, 2), balance);
    }

    [Fact]
    public async Task Processing_spend_takes_user_grants_first_then_the_soonest_expiring_and_refuses_a_partial_balance()
    {
        var tenantLate = Grant(ProcessingCreditTargetType.tenant, 10, 0, 30);
        var tenantSoon = Grant(ProcessingCreditTargetType.tenant, 1, 0, 2);
        var user = Grant(ProcessingCreditTargetType.user, 2, 0, 60);
        var log = new List<ProcessingCreditConsumption>();
        // The grants are listed as late, soon, user, so the expected spend order cannot come from
        // list order.
        var service = new ProcessingCreditsService(Ledger([tenantLate, tenantSoon, user], log), () => Now);

        var spent = await service.TryConsumeAsync("t1", "u1", ProcessingCreditKind.ingestion, 5, "overage", "2025-06", default);
        var refused = await service.TryConsumeAsync("t1", "u1", ProcessingCreditKind.ingestion, 9, "overage", "2025-06", default);

        Assert.Equal(new ProcessingCreditConsumeResult(true, 5, 5), spent);
        // Spending 5 takes all 2 credits from the user grant, then 1 from the tenant grant
        // expiring in 2 days, then the last 2 from the one expiring in 30 days.
        Assert.Equal([(user.Id, 2), (tenantSoon.Id, 1), (tenantLate.Id, 2)], log.Select(c => (c.GrantId, c.Quantity)));
        // Only 8 credits remain after the first spend, so asking for 9 consumes nothing and leaves
        // tenantLate at 10-2=8.
        Assert.Equal(new ProcessingCreditConsumeResult(false, 9, 0), refused);
        Assert.Equal(8, tenantLate.RemainingIngestionCredits);
    }

    [Fact]
    public async Task User_capacity_spend_splits_across_grants_earliest_expiry_first()
    {
        var late = new UserCapacityCreditGrant { Id = Guid.NewGuid(), RemainingAdditionalUserSlots = 4, ExpiresUtc = Now.AddDays(20) };
        var soon = new UserCapacityCreditGrant { Id = Guid.NewGuid(), RemainingAdditionalUserSlots = 2, ExpiresUtc = Now.AddDays(3) };
        var taken = new List<(Guid, int)>();
        var repo = Stub<IUserCapacityCreditsRepository>.Of(
            ("ListActiveGrantsAsync", _ => Task.FromResult<IReadOnlyList<UserCapacityCreditGrant>>([late, soon])),
            ("TryConsumeAsync", a => { taken.Add(((Guid)a[0]!, (int)a[1]!)); return Task.FromResult(true); }),
            ("InsertConsumptionAsync", _ => Task.CompletedTask));
        var service = new UserCapacityCreditsService(repo, () => Now);

        // The balance is 4 + 2 = 6 slots.
        Assert.Equal(new UserCapacityCreditBalance(6), await service.GetAvailableBalanceAsync("t1", "u1", default));
        Assert.Equal(new UserCapacityCreditConsumeResult(true, 5, 5), await service.TryConsumeAsync("t1", "u1", 5, "seat", null, default));
        // Taking 5 empties the grant expiring in 3 days (2 slots) and takes the remaining 3 from
        // the grant expiring in 20 days.
        Assert.Equal([(soon.Id, 2), (late.Id, 3)], taken);
        // This repository never lowers the grants, so the balance stays 6 and asking for 7 is
        // refused because it exceeds that balance.
        Assert.Equal(new UserCapacityCreditConsumeResult(false, 7, 0), await service.TryConsumeAsync("t1", "u1", 7, "seat", null, default));
    }

    /// <summary>
    /// Each row reads: owned workspaces, slots, success, consumed. With default plan options,
    /// owning 2 fits the PROFESSIONAL limit and succeeds without spending. Owning 4 spends one
    /// slot, or fails when no slot is left. The requested count is 1 in every row.
    /// </summary>
    [Theory]
    [InlineData(2, 0, true, 0)]
    [InlineData(4, 1, true, 1)]
    [InlineData(4, 0, false, 0)]
    public async Task Tenant_creation_spends_one_slot_only_beyond_the_plan_limit(
        int ownedTenants, int slots, bool success, int consumed)
    {
        var grant = new TenantCreationCreditGrant { Id = Guid.NewGuid(), RemainingAdditionalTenantSlots = slots, ExpiresUtc = Now.AddDays(9) };
        var allocations = new List<TenantCreationCreditAllocation>();
        var billing = Stub<ITenantBillingRepository>.Of(
            ("GetBillingAsync", _ => Task.FromResult<TenantBillingInfo>(new() { PlanKey = "PROFESSIONAL" })));
        var tenants = Stub<ITenantRepository>.Of(("CountForUserAsync", _ => Task.FromResult(ownedTenants)));
        var repo = Stub<ITenantCreationCreditsRepository>.Of(
            ("ListActiveGrantsAsync", _ => Task.FromResult<IReadOnlyList<TenantCreationCreditGrant>>([grant])),
            ("TryConsumeAsync", _ => Task.FromResult(true)),
            ("InsertConsumptionAsync", _ => Task.CompletedTask),
            ("InsertAllocationAsync", a => { allocations.Add((TenantCreationCreditAllocation)a[0]!); return Task.CompletedTask; }));
        var service = new TenantCreationCreditsService(repo, new TenantPlanResolver(billing), tenants,
            new PlanPolicyProvider(Microsoft.Extensions.Options.Options.Create(new PririVel.Options.BillingPlansOptions())), () => Now);

        var result = await service.TryConsumeForCreatedTenantAsync("t1", "u1", "new-tenant", default);

        Assert.Equal(new TenantCreationCreditConsumeResult(success, 1, consumed), result);
        // Each spent slot should create one allocation for the new tenant that carries the grant's
        // expiry.
        Assert.Equal(consumed, allocations.Count(a => a.CreatedTenantId == "new-tenant" && a.ExpiresUtc == grant.ExpiresUtc));
    }
}
