/*
 * Checks the capacity policies that decide whether a tenant may add users and whether a user may
 * create another tenant. Each policy compares counts from Stub repositories with limits from an
 * in-memory PlanPolicyProvider. User checks combine the plan's soft and hard limits, a per-tenant
 * UserLimit override and user capacity credit slots. Tenant checks raise the plan's MaxTenants by
 * tenant creation credit slots. The clock is fixed at Now, so grant expiry is judged the same way
 * on every run.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Options;

namespace PririVel.Tests.Billing;

public class CapacityTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only two plans exist: free with one workspace, and team with users 3/5 and two workspaces.
    /// </summary>
    private static readonly IPlanPolicyProvider Plans = new PlanPolicyProvider(
        Microsoft.Extensions.Options.Options.Create(new BillingPlansOptions
        {
            Plans =
            [
                new() { Key = "free", Label = "Free", InvoiceHard = 10, UserSoft = 1, UserHard = 1, MaxTenants = 1 },
                new() { Key = "team", Label = "Team", InvoiceHard = 10, UserSoft = 3, UserHard = 5, MaxTenants = 2 },
            ]
        }));

    /// <summary>
    /// Every GetBillingAsync call returns the given plan key and optional user-limit override,
    /// whatever tenant is asked for.
    /// </summary>
    private static ITenantBillingRepository Billing(string plan, int? userLimit = null) =>
        Stub<ITenantBillingRepository>.Of(
            ("GetBillingAsync", _ => Task.FromResult<TenantBillingInfo>(new() { PlanKey = plan, UserLimit = userLimit })));

    /// <summary>
    /// The single grant expires five days after Now, so it counts as active.
    /// </summary>
    private static IUserCapacityCreditsRepository UserCredits(int remainingSlots) =>
        Stub<IUserCapacityCreditsRepository>.Of(("ListActiveGrantsAsync", _ =>
            Task.FromResult<IReadOnlyList<UserCapacityCreditGrant>>(
                [new() { Id = Guid.NewGuid(), RemainingAdditionalUserSlots = remainingSlots, ExpiresUtc = Now.AddDays(5) }])));

    /// <summary>
    /// Each row reads: override, members, users to add, credit slots, status, soft, hard. With team
    /// limits 3/5, 2+1=3 is allowed, 3+1=4 exceeds soft and 5+1=6 exceeds hard. Two credit slots
    /// let 5+2 pass but one slot does not. An override of 2 sets both limits to 2. An override of 0
    /// leaves the plan's 3/5.
    /// </summary>
    [Theory]
    [InlineData(null, 2, 1, 0, QuotaEvaluationStatus.Allowed, 3, 5)]
    [InlineData(null, 3, 1, 0, QuotaEvaluationStatus.SoftLimitExceeded, 3, 5)]
    [InlineData(null, 5, 1, 0, QuotaEvaluationStatus.HardLimitExceeded, 3, 5)]
    [InlineData(null, 5, 2, 1, QuotaEvaluationStatus.HardLimitExceeded, 3, 5)]
    [InlineData(null, 5, 2, 2, QuotaEvaluationStatus.Allowed, 3, 5)]
    [InlineData(2, 2, 1, 0, QuotaEvaluationStatus.HardLimitExceeded, 2, 2)]
    [InlineData(0, 4, 1, 0, QuotaEvaluationStatus.SoftLimitExceeded, 3, 5)]
    public async Task Users_are_checked_against_plan_override_and_capacity_credits(
        int? userLimit, int members, int toAdd, int creditSlots, QuotaEvaluationStatus status, int soft, int hard)
    {
        // The plan key is given in upper case while the configured key is "team", so lookups are
        // expected to ignore case.
        var billing = Billing("TEAM", userLimit);
        var users = Stub<ITenantUserRepository>.Of(("CountByTenantAsync", _ => Task.FromResult(members)));
        var policy = new TenantCapacityPolicy(new TenantPlanResolver(billing), billing, users, Plans,
            new UserCapacityCreditsService(UserCredits(creditSlots), () => Now));

        var result = await policy.CanAddUsersAsync("t1", "u1", toAdd, default);

        // The result reports the plan limits, not the credit-raised limit, and the member count
        // before the addition.
        Assert.Equal(new CapacityCheckResult(status, soft, hard, members), result);
    }

    /// <summary>
    /// Team allows two workspaces: owning 1 leaves room and owning 2 does not. One credit slot
    /// raises the reported hard limit to 3, so owning 2 passes and owning 3 fails, while soft stays
    /// 2.
    /// </summary>
    [Theory]
    [InlineData(1, 0, QuotaEvaluationStatus.Allowed, 2, 2)]
    [InlineData(2, 0, QuotaEvaluationStatus.HardLimitExceeded, 2, 2)]
    [InlineData(2, 1, QuotaEvaluationStatus.Allowed, 2, 3)]
    [InlineData(3, 1, QuotaEvaluationStatus.HardLimitExceeded, 2, 3)]
    public async Task Tenant_creation_credits_raise_the_plan_workspace_limit(
        int ownedTenants, int creditSlots, QuotaEvaluationStatus status, int soft, int hard)
    {
        var billing = Billing("TEAM");
        var resolver = new TenantPlanResolver(billing);
        var tenants = Stub<ITenantRepository>.Of(("CountForUserAsync", _ => Task.FromResult(ownedTenants)));
        var credits = Stub<ITenantCreationCreditsRepository>.Of(("ListActiveGrantsAsync", _ =>
            Task.FromResult<IReadOnlyList<TenantCreationCreditGrant>>(
                [new() { RemainingAdditionalTenantSlots = creditSlots }, new() { RemainingAdditionalTenantSlots = -4 }])));
        var policy = new TenantLimitPolicy(resolver, tenants, Plans,
            new TenantCreationCreditsService(credits, resolver, tenants, Plans, () => Now));

        var result = await policy.CanCreateTenantAsync("u1", "t1", default);

        Assert.Equal(new CapacityCheckResult(status, soft, hard, ownedTenants), result);
    }

    /// <summary>
    /// EvaluateCurrent judges an existing count without adding to it. Counts up to the soft limit
    /// are allowed, counts above it up to the hard limit inclusive exceed soft, and counts above
    /// hard exceed hard.
    /// </summary>
    [Theory]
    [InlineData(3, QuotaEvaluationStatus.Allowed)]
    [InlineData(4, QuotaEvaluationStatus.SoftLimitExceeded)]
    [InlineData(5, QuotaEvaluationStatus.SoftLimitExceeded)]
    [InlineData(6, QuotaEvaluationStatus.HardLimitExceeded)]
    public void Current_count_status_is_judged_against_soft_then_hard_limit(int count, QuotaEvaluationStatus status)
    {
        Assert.Equal(status, QuotaEvaluationRules.EvaluateCurrent(count, softLimit: 3, hardLimit: 5));
    }
}
