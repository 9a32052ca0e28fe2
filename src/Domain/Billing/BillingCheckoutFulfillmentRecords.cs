namespace PririVel.Domain.Billing;

/// <summary>
/// Result of a post-checkout fulfillment.
/// </summary>
public sealed record BillingCheckoutFulfillment(
    string StripeSessionId,
    BillingCheckoutFulfillmentStatus Status,
    string? ReasonCode = null);

/// <summary>
/// Outcome of attempting to persist a checkout fulfillment marker.
/// </summary>
public sealed record BillingCheckoutFulfillmentRegistration(
    BillingCheckoutFulfillment Fulfillment,
    bool WasRegistered);
