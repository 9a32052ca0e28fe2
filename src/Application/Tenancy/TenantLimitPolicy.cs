/*
 * Decides whether a user may create one more tenant. The plan comes from the tenant the user is
 * acting in, and is FREE when there is none. The plan policy's MaxTenants is used as both the soft
 * and the hard limit, and any tenant-creation credits of that tenant raise the hard limit. The
 * user's existing tenant count plus one is then checked against these limits.
 */
using PririVel.Application.Billing;
using PririVel.Domain.Billing;

namespace PririVel.Application.Tenancy;

public sealed class TenantLimitPolicy
{
    private readonly TenantPlanResolver _planResolver;
    private readonly Abstractions.Persistence.ITenantRepository _tenantRepo;
    private readonly IPlanPolicyProvider _planPolicies;
    private readonly TenantCreationCreditsService? _tenantCreationCredits;
    public TenantLimitPolicy(
        TenantPlanResolver planResolver,
        Abstractions.Persistence.ITenantRepository tenantRepo,
        IPlanPolicyProvider? planPolicies = null,
        TenantCreationCreditsService? tenantCreationCredits = null)
    {
        _planResolver = planResolver;
        _tenantRepo = tenantRepo;
        // With no policy provider injected, a default PlanPolicyProvider is built, so
        // _planPolicies is never null after construction.
        _planPolicies = planPolicies ?? new PlanPolicyProvider();
        _tenantCreationCredits = tenantCreationCredits;
    }
    public async Task<CapacityCheckResult> CanCreateTenantAsync(string userId, string currentTenantId, CancellationToken ct)
    {
        // A blank tenant id skips the resolver and the credit lookup and falls back to FREE
        // limits.
        var plan = string.IsNullOrWhiteSpace(currentTenantId) ? "FREE" : await _planResolver.GetPlanAsync(currentTenantId, ct);
        var (soft, hard) = GetTenantLimitsForPlan(plan);
        var credits = 0;
        if (_tenantCreationCredits is not null && !string.IsNullOrWhiteSpace(currentTenantId))
        {
            credits = (await _tenantCreationCredits.GetAvailableBalanceAsync(currentTenantId, ct)).Available;
        }
        // Credits stretch only the hard ceiling. For example, MaxTenants 3 plus 2 available
        // credits gives effectiveHard 5.
        var effectiveHard = hard + credits;
        var current = await _tenantRepo.CountForUserAsync(userId, ct);
        var next = current + 1;
        if (next > effectiveHard) return new CapacityCheckResult(QuotaEvaluationStatus.HardLimitExceeded, soft, effectiveHard, current);
        // The new tenant goes past the plan limit but stays within the credits, so it is allowed
        // and the plan hard limit is reported as the soft value. For example, hard 3, credits 2
        // and current 3 give next 4, which is allowed with soft reported as 3.
        if (next > hard) return new CapacityCheckResult(QuotaEvaluationStatus.Allowed, hard, effectiveHard, current);
        if (next > soft) return new CapacityCheckResult(QuotaEvaluationStatus.SoftLimitExceeded, soft, effectiveHard, current);
        return new CapacityCheckResult(QuotaEvaluationStatus.Allowed, soft, effectiveHard, current);
    }

    /// <summary>
    /// Any plan string other than the three listed, including lowercase forms, maps to (1, 1).
    /// </summary>
    public static (int softLimit, int hardLimit) GetTenantLimits(string plan) => plan switch
    {
        "FREE" => (1, 1),
        "PROFESSIONAL" => (3, 3),
        "ADVANCED" => (10, 10),
        _ => (1, 1)
    };

    /// <summary>
    /// Plan policy gives one tenant cap, so the soft and hard limits returned here are always
    /// equal.
    /// </summary>
    private (int softLimit, int hardLimit) GetTenantLimitsForPlan(string plan)
    {
        var planInfo = _planPolicies.Get(plan);
        return (planInfo.MaxTenants, planInfo.MaxTenants);
    }
}
