/*
 * Ends a tenant's Direct subscription at its paid-through date, or takes that back. Each command
 * first reads the mirrored billing state, then calls the provider gateway, and writes the local
 * boundary only after the provider's reply confirms the change. ScheduleAsync and ResumeAsync both
 * begin with IsActive, which requires an active, unexpired subscription that has a subscription
 * id. When the local conditional write fails, ScheduleAsync reads the state again to tell a
 * concurrent schedule of the same subscription apart from a subscription that changed.
 */
using PririVel.Abstractions.Billing;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Read-then-confirm flow for ending an Entrepreneur Direct plan at its
/// paid-through date. The provider is the financial authority; the mirrored
/// boundary record is only written once the provider has confirmed.
/// </summary>
public sealed class DirectSubscriptionNonRenewalService
{
    private readonly ITenantBillingRepository _billing;
    private readonly IDirectSubscriptionStateRepository _state;
    private readonly IDirectSubscriptionNonRenewalGateway _gateway;

    public DirectSubscriptionNonRenewalService(
        ITenantBillingRepository billing,
        IDirectSubscriptionStateRepository state,
        IDirectSubscriptionNonRenewalGateway gateway)
    {
        _billing = billing;
        _state = state;
        _gateway = gateway;
    }

    public async Task<DirectSubscriptionNonRenewalResult> ScheduleAsync(
        string tenantId,
        CancellationToken ct)
    {
        var current = await _billing.GetSubscriptionStateAsync(tenantId, ct);
        // A missing, inactive, id-less or expired state returns here, before any provider call.
        if (!IsActive(current))
            return DirectSubscriptionNonRenewalResult.NoActiveSubscription;
        // If the state is already marked locally, no provider call is made, and the stored period
        // end is reported.
        if (current!.CancelAtPeriodEnd)
            return new(
                DirectSubscriptionNonRenewalStatus.AlreadyScheduled,
                current.CurrentPeriodEndUtc);

        var provider = await _gateway.ScheduleNonRenewalAsync(
            current.StripeSubscriptionId,
            ct);
        // Nothing is written locally unless the reply shows the subscription still active, flagged
        // to cancel, and carrying a period end.
        if (!string.Equals(provider.Status, "active", StringComparison.OrdinalIgnoreCase)
            || !provider.CancelAtPeriodEnd
            || provider.CurrentPeriodEndUtc is null)
            throw new InvalidOperationException(
                "Stripe did not confirm an active subscription scheduled to end at its current period boundary.");

        // The stored boundary is the provider's period end, not the one read earlier. The write is
        // keyed by both the tenant and the subscription id.
        if (await _state.TryScheduleNonRenewalAsync(
                tenantId,
                current.StripeSubscriptionId,
                provider.CurrentPeriodEndUtc.Value,
                ct))
            return new(
                DirectSubscriptionNonRenewalStatus.Scheduled,
                provider.CurrentPeriodEndUtc);

        // After the write fails, the re-read decides the result. If the same subscription id,
        // compared ordinally, is now flagged, another caller scheduled it, and AlreadyScheduled is
        // returned with the stored end. Otherwise the call throws.
        var later = await _billing.GetSubscriptionStateAsync(tenantId, ct);
        if (later is not null
            && later.CancelAtPeriodEnd
            && string.Equals(
                later.StripeSubscriptionId,
                current.StripeSubscriptionId,
                StringComparison.Ordinal))
            return new(
                DirectSubscriptionNonRenewalStatus.AlreadyScheduled,
                later.CurrentPeriodEndUtc);

        throw new InvalidOperationException(
            "The Direct subscription changed while non-renewal was being scheduled.");
    }

    public async Task<bool> ResumeAsync(string tenantId, CancellationToken ct)
    {
        var current = await _billing.GetSubscriptionStateAsync(tenantId, ct);
        // Returns false without calling the provider when the subscription is inactive or nothing
        // is scheduled.
        if (!IsActive(current) || !current!.CancelAtPeriodEnd)
            return false;

        var provider = await _gateway.ResumeRenewalAsync(
            current.StripeSubscriptionId,
            ct);
        // Only the cancel flag of the reply is checked here; its status and period end are not.
        if (provider.CancelAtPeriodEnd)
            throw new InvalidOperationException(
                "Stripe did not confirm that the cancellation was taken back.");

        // The outcome of clearing the local flag is ignored, so true means the provider confirmed
        // the resume.
        await _state.TryClearNonRenewalAsync(
            tenantId,
            current.StripeSubscriptionId,
            ct);
        return true;
    }

    /// <summary>
    /// All conditions must hold. For example, status "Active" with a period end one hour ahead
    /// passes, because the status is compared case-insensitively. The same state with a period end
    /// already passed fails.
    /// </summary>
    private static bool IsActive(TenantSubscriptionState? state) =>
        state is { Status: not null, StripeSubscriptionId: not null, CurrentPeriodEndUtc: { } end }
        && end > DateTime.UtcNow
        && string.Equals(state.Status, "active", StringComparison.OrdinalIgnoreCase);
}

public sealed record DirectSubscriptionNonRenewalResult(
    DirectSubscriptionNonRenewalStatus Status,
    DateTime? CurrentPeriodEndUtc)
{
    /// <summary>
    /// One shared instance; its period end is always null.
    /// </summary>
    public static readonly DirectSubscriptionNonRenewalResult NoActiveSubscription = new(
        DirectSubscriptionNonRenewalStatus.NoActiveSubscription,
        null);
}
