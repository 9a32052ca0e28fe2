/*
 * Forwards a provider subscription update to the Direct state repository. The provider status
 * string is first converted with BillingWebhookOrchestrationService.MapStripeStatus, and the event
 * id and creation time are passed along unchanged.
 */
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Billing;

/// <summary>
/// Maps Stripe wording to the Direct repository's status before handing the
/// provider's subscription state to it.
/// </summary>
public sealed class DirectSubscriptionStateSynchronizationService
{
    private readonly IDirectSubscriptionStateRepository _state;

    public DirectSubscriptionStateSynchronizationService(
        IDirectSubscriptionStateRepository state) => _state = state;

    /// <summary>
    /// The method is not async. The repository's task is returned as is, so an exception thrown by
    /// the status mapping reaches the caller directly, not inside a task.
    /// </summary>
    public Task<bool> SynchronizeAsync(
        string stripeSubscriptionId,
        string providerStatus,
        DateTime? currentPeriodEndUtc,
        bool cancelAtPeriodEnd,
        string providerEventId,
        DateTime providerEventCreatedUtc,
        CancellationToken ct) => _state.SynchronizeAsync(
        stripeSubscriptionId,
        BillingWebhookOrchestrationService.MapStripeStatus(providerStatus),
        currentPeriodEndUtc,
        cancelAtPeriodEnd,
        providerEventId,
        providerEventCreatedUtc,
        ct);
}
