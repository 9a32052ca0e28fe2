/*
 * Decides whether a tenant may add a given number of users, checking firm-level entitlements
 * first, then plan limits, the billing override and capacity credits, in that order. When the firm
 * entitlement service reports an internal user limit or a sponsored client, the result comes back
 * at once and plan, billing and credits are never read. Otherwise the plan's soft and hard limits
 * come from the policy provider, a positive billing user limit replaces the hard cap, and credits
 * can cover users above that cap. Every result carries the effective soft limit, hard limit and
 * current user count.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Capacity checks based on active subscription and manual limit overrides.
/// </summary>
public sealed class TenantCapacityPolicy
{
    private readonly TenantPlanResolver _planResolver;
    private readonly ITenantBillingRepository _billingRepo;
    private readonly ITenantUserRepository _users;
    private readonly IPlanPolicyProvider _planPolicies;
    /// <summary>
    /// Optional; when null, no credits are looked up, so any request above the hard cap is refused.
    /// </summary>
    private readonly UserCapacityCreditsService? _userCapacityCredits;
    /// <summary>
    /// Optional; when null, both the firm override and the sponsored-client checks are skipped.
    /// </summary>
    private readonly AccountingFirmEntitlementService? _firmEntitlement;

    public TenantCapacityPolicy(
        TenantPlanResolver planResolver,
        ITenantBillingRepository billingRepo,
        ITenantUserRepository users,
        IPlanPolicyProvider? planPolicies = null,
        UserCapacityCreditsService? userCapacityCredits = null,
        AccountingFirmEntitlementService? firmEntitlement = null)
    {

        _firmEntitlement = firmEntitlement;
        _planResolver = planResolver;
        _billingRepo = billingRepo;
        _users = users;
        // Falls back to a new PlanPolicyProvider when none is injected, so _planPolicies is never
        // null.
        _planPolicies = planPolicies ?? new PlanPolicyProvider();
        _userCapacityCredits = userCapacityCredits;
    }

    /// <summary>Whether the tenant can add <paramref name="countToAdd"/> users (e.g. invite).</summary>
    public async Task<CapacityCheckResult> CanAddUsersAsync(
        string tenantId,
        int countToAdd,
        CancellationToken ct)
        => await CanAddUsersAsync(tenantId, null, countToAdd, ct);

    /// <summary>Whether the tenant can add <paramref name="countToAdd"/> users (e.g. invite or plan resubscribe).</summary>
    /// <param name="userId">When set, the user's capacity credits are looked up to cover additions above the hard cap.</param>
    public async Task<CapacityCheckResult> CanAddUsersAsync(
        string tenantId,
        string? userId,
        int countToAdd,
        CancellationToken ct)
    {

        // The firm path runs before any plan or billing lookup, and either of its branches returns
        // without reaching them.
        if (_firmEntitlement != null)
        {
            var firmOverride = await _firmEntitlement.GetInternalUserLimitAsync(tenantId, ct);
            // The override serves as both soft and hard limit, so the only outcomes are Allowed or
            // HardLimitExceeded; with a limit of 5, 4 users and 2 to add, 6 > 5 gives
            // HardLimitExceeded, while reaching exactly 5 is allowed.
            if (firmOverride.HasValue)
            {
                // Called before the users are counted, so the count is taken only after this call
                // completes.
                await _firmEntitlement.LockFirmForMembershipAsync(tenantId, ct);
                var currentCount = await _users.CountByTenantAsync(tenantId, ct);
                return new CapacityCheckResult(
                    currentCount + countToAdd > firmOverride.Value
                        ? QuotaEvaluationStatus.HardLimitExceeded
                        : QuotaEvaluationStatus.Allowed,
                    firmOverride.Value,
                    firmOverride.Value,
                    currentCount);
            }

            // A sponsored client is always allowed, whatever its user count, and reports
            // int.MaxValue as both limits.
            if (await _firmEntitlement.IsSponsoredClientAsync(tenantId, ct))
            {
                var currentCount = await _users.CountByTenantAsync(tenantId, ct);
                return new CapacityCheckResult(
                    QuotaEvaluationStatus.Allowed,
                    int.MaxValue,
                    int.MaxValue,
                    currentCount);
            }
        }
        var plan   = await _planResolver.GetPlanAsync(tenantId, ct);
        var (userSoft, userHard) = GetUserLimits(plan);

        var billing = await _billingRepo.GetBillingAsync(tenantId, ct);
        int effSoft = userSoft;
        int effHard = userHard;

        // Only a positive billing limit counts; null, zero or negative keeps the plan limits. The
        // soft limit is clamped so it never exceeds the new hard cap: with plan soft 10 and hard
        // 20, a billing limit of 8 gives 8/8, while 30 gives 10/30.
        if (billing?.UserLimit is { } ul && ul > 0)
        {
            effHard = ul;
            effSoft = Math.Min(userSoft, effHard);
        }

        var count = await _users.CountByTenantAsync(tenantId, ct);
        var requestedTotal = count + countToAdd;

        // Credits are read only once the request passes the hard cap. With hard cap 10, 9 users
        // and 3 to add, the overflow is 2, and an available balance of 2 or more allows the
        // request while the normal limits are still reported. userId may be null here.
        if (_userCapacityCredits != null && requestedTotal > effHard)
        {
            var overflow = requestedTotal - effHard;
            if (overflow > 0)
            {
                var balance = await _userCapacityCredits.GetAvailableBalanceAsync(tenantId, userId, ct);
                if (balance.Available >= overflow)
                    return new CapacityCheckResult(
                        QuotaEvaluationStatus.Allowed,
                        effSoft,
                        effHard,
                        count);
            }
        }

        // Checked before the soft limit, so a request above both reports HardLimitExceeded.
        if (requestedTotal > effHard)
            return new CapacityCheckResult(
                QuotaEvaluationStatus.HardLimitExceeded,
                effSoft,
                effHard,
                count);

        // Reached only when the total is above the soft limit but at or below the hard cap.
        if (requestedTotal > effSoft)
            return new CapacityCheckResult(
                QuotaEvaluationStatus.SoftLimitExceeded,
                effSoft,
                effHard,
                count);

        return new CapacityCheckResult(
            QuotaEvaluationStatus.Allowed,
            effSoft,
            effHard,
            count);
    }

    /// <summary>
    /// The plan string is passed to the policy provider as resolved, and only the user limits of
    /// the policy are read.
    /// </summary>
    private (int Soft, int Hard) GetUserLimits(string plan)
    {
        var policy = _planPolicies.Get(plan);
        return (policy.UserSoft, policy.UserHard);
    }
}
