namespace PririVel.Abstractions.Billing;

public sealed record DirectSubscriptionProviderState(
    string Status,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd);

public interface IDirectSubscriptionNonRenewalGateway
{
    /// <summary>
    /// Returns null when the provider gives no subscription state back; callers must handle that
    /// rather than assume the schedule took effect.
    /// </summary>
    Task<DirectSubscriptionProviderState?> ScheduleNonRenewalAsync(
        string stripeSubscriptionId,
        CancellationToken ct);

    /// <summary>
    /// Undoes a scheduled period-end cancellation, returning the subscription to
    /// auto-renewing. Optional so existing gateways keep compiling.
    /// </summary>
    Task<DirectSubscriptionProviderState?> ResumeRenewalAsync(
        string stripeSubscriptionId,
        CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement ResumeRenewalAsync.");
}

/// <summary>
/// Same fields as the direct state plus the price id, so a caller can tell which plan the
/// subscription is on.
/// </summary>
public sealed record AccountingProviderSubscriptionState(
    string Status,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd,
    string StripePriceId);
