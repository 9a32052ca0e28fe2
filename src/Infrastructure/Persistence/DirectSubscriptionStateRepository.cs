/*
 * Keeps a tenant_billing row's Stripe subscription state current through conditional updates whose
 * WHERE clauses decide whether a change applies. Two methods set or clear cancel_at_period_end for
 * one tenant and subscription, and act only when the flag is in the opposite state.
 * SynchronizeAsync applies subscription events by subscription id and accepts one only when it is
 * newer than the last recorded event. Each method returns true only when exactly one row changed,
 * so false means a guard rejected the change or no row matched.
 */
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Repository for managing direct subscription states in the billing system.
/// </summary>
/// <param name="uow">The unit of work for database transactions.</param>
public sealed class DirectSubscriptionStateRepository(IUnitOfWork uow) : IDirectSubscriptionStateRepository
{
    /// <summary>
    /// Succeeds only for an active subscription whose flag is still false. A repeat call returns
    /// false because the flag is then true. The period end is written together with the flag.
    /// </summary>
    public async Task<bool> TryScheduleNonRenewalAsync(
        string tenantId,
        string stripeSubscriptionId,
        DateTime currentPeriodEndUtc,
        CancellationToken ct)
    {
        var affected = await uow.Connection.ExecuteAsync(new CommandDefinition(
                                                             @"update tenant_billing
set cancel_at_period_end = true,
    current_period_end_utc = @CurrentPeriodEndUtc,
    updated_utc = now()
where tenant_id = @TenantId
  and stripe_subscription_id = @StripeSubscriptionId
  and status = 'active'
  and cancel_at_period_end = false;",
                                                             new
                                                             {
                                                                 TenantId = tenantId,
                                                                 StripeSubscriptionId = stripeSubscriptionId,
                                                                 CurrentPeriodEndUtc = currentPeriodEndUtc
                                                             },
                                                             uow.Transaction,
                                                             cancellationToken: ct));

        return affected == 1;
    }

    /// <summary>
    /// Unlike scheduling, this does not check status. It returns false when the flag is already
    /// false or the tenant and subscription do not match.
    /// </summary>
    public async Task<bool> TryClearNonRenewalAsync(
        string tenantId,
        string stripeSubscriptionId,
        CancellationToken ct)
    {
        var affected = await uow.Connection.ExecuteAsync(new CommandDefinition(
                                                             @"update tenant_billing set cancel_at_period_end = false, updated_utc = now() where tenant_id = @TenantId and stripe_subscription_id = @StripeSubscriptionId and cancel_at_period_end = true;",
                                                             new { TenantId = tenantId, StripeSubscriptionId = stripeSubscriptionId },
                                                             uow.Transaction, cancellationToken: ct));

        return affected == 1;
    }

    /// <summary>
    /// The status text is cast to the stripe_subscription_status enum, so a value outside that type
    /// makes the statement fail.
    /// </summary>
    public async Task<bool> SynchronizeAsync(
        string stripeSubscriptionId,
        string status,
        DateTime? currentPeriodEndUtc,
        bool cancelAtPeriodEnd,
        string providerEventId,
        DateTime providerEventCreatedUtc,
        CancellationToken ct)
    {
        // AND binds tighter than OR, which gives three ways to apply. First, no event is stored
        // yet, unless the row is set to end at period end and the event would unset that. Second,
        // the event time is strictly later. Third, the time is equal and the event id is lexically
        // greater. With stored time T and id evt_b, an event at T with evt_c applies, while one at
        // T with evt_a, or one before T, is skipped. A null stored time makes the last two
        // comparisons not true.
        var affected = await uow.Connection.ExecuteAsync(new CommandDefinition(
                                                             @"update tenant_billing
set status = @Status::stripe_subscription_status,
    current_period_end_utc = @CurrentPeriodEndUtc,
    cancel_at_period_end = @CancelAtPeriodEnd,
    last_stripe_subscription_event_created_utc = @ProviderEventCreatedUtc,
    last_stripe_subscription_event_id = @ProviderEventId,
    updated_utc = now()
where stripe_subscription_id = @StripeSubscriptionId
  and (
        last_stripe_subscription_event_created_utc is null
        and not (cancel_at_period_end = true and @CancelAtPeriodEnd = false)
        or @ProviderEventCreatedUtc > last_stripe_subscription_event_created_utc
        or (
            @ProviderEventCreatedUtc = last_stripe_subscription_event_created_utc
            and @ProviderEventId > coalesce(last_stripe_subscription_event_id, '')
        )
  );",
                                                             new
                                                             {
                                                                 StripeSubscriptionId = stripeSubscriptionId,
                                                                 Status = status,
                                                                 CurrentPeriodEndUtc = currentPeriodEndUtc,
                                                                 CancelAtPeriodEnd = cancelAtPeriodEnd,
                                                                 ProviderEventId = providerEventId,
                                                                 ProviderEventCreatedUtc = providerEventCreatedUtc
                                                             },
                                                             uow.Transaction,
                                                             cancellationToken: ct));

        return affected == 1;
    }
}
