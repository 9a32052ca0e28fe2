/*
 * Declares storage for checkout fulfilment records keyed by Stripe session id. It registers a
 * received session, loads one for update, and marks it fulfilled or flags it for review with a
 * reason code.
 */
using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

public interface IBillingCheckoutFulfillmentRepository
{
    Task<BillingCheckoutFulfillmentRegistration> TryRegisterReceivedAsync(
        string stripeSessionId,
        string operation,
        string? stripeEventId,
        string? tenantId,
        string? packageId,
        string targetType,
        string? targetUserId,
        CancellationToken ct);

    Task<BillingCheckoutFulfillment?> GetForUpdateAsync(string stripeSessionId, CancellationToken ct);
    Task<bool> MarkFulfilledAsync(string stripeSessionId, CancellationToken ct);
    Task<bool> MarkReviewRequiredAsync(string stripeSessionId, string reasonCode, CancellationToken ct);
}
