namespace PririVel.Domain.Billing;

/// <summary>
/// A monthly volume check: the status, the limits it was judged against, the usage before the
/// request, and what kind of usage or allowance decided it.
/// </summary>
public sealed record QuotaEvaluationResult(
    QuotaEvaluationStatus Status,
    int SoftLimit,
    int HardLimit,
    int CurrentUsage,
    string UsageKind);

/// <summary>
/// A capacity check (users, workspaces): the status, the limits in force and the count before the
/// request.
/// </summary>
public sealed record CapacityCheckResult(
    QuotaEvaluationStatus Status,
    int SoftLimit,
    int HardLimit,
    int CurrentCount);

public static class QuotaEvaluationRules
{
    /// <summary>
    /// The status of a count as it stands, with nothing added: above the hard limit is
    /// HardLimitExceeded, above the soft limit SoftLimitExceeded; reaching a limit exactly is
    /// still within it, as in the capacity checks.
    /// </summary>
    public static QuotaEvaluationStatus EvaluateCurrent(int currentCount, int softLimit, int hardLimit)
    {
        if (currentCount > hardLimit) return QuotaEvaluationStatus.HardLimitExceeded;
        if (currentCount > softLimit) return QuotaEvaluationStatus.SoftLimitExceeded;
        return QuotaEvaluationStatus.Allowed;
    }
}
