namespace PririVel.Abstractions.Billing;

/// <summary>
/// Provider boundary for accounting-tenant subscriptions. The implementation is
/// Stripe, but Application and UI code must depend only on these billing
/// operations and the reconciled local subscription state.
/// </summary>
public interface IAccountingSubscriptionGateway
{
    /// <summary>
    /// Whether motive-gated plan changes and recurring-price portal access are
    /// configured. Customer lifecycle methods may be available while these
    /// operations remain unavailable, but callers must not claim they are.
    /// </summary>
    bool IsPaymentManagementAvailable { get; }

    /// <summary>
    /// Returns the provider customer id. The Application layer must persist it before checkout,
    /// because AccountingCheckoutRequest requires it.
    /// </summary>
    Task<string> CreateCustomerAsync(
        string accountingTenantId,
        string displayName,
        CancellationToken ct);

    /// <summary>
    /// Returns the session reference for the redirect. The subscription state is learned later by
    /// reconciling, not from this call.
    /// </summary>
    Task<string> CreateCheckoutSessionAsync(
        AccountingCheckoutRequest request,
        CancellationToken ct);

    /// <summary>
    /// The change takes effect at the next renewal, not immediately. Callers must check
    /// IsPaymentManagementAvailable first.
    /// </summary>
    Task<AccountingProviderSubscriptionState> ChangePlanAtNextRenewalAsync(
        string stripeSubscriptionId,
        string stripePriceId,
        CancellationToken ct);

    /// <summary>
    /// The subscription stays active until the current period ends. The returned state is the
    /// provider's view and should be reconciled locally.
    /// </summary>
    Task<AccountingProviderSubscriptionState> ScheduleCancellationAtPeriodEndAsync(
        string stripeSubscriptionId,
        CancellationToken ct);

    /// <summary>
    /// Gated by IsPaymentManagementAvailable. Returns a session reference for the provider's
    /// portal.
    /// </summary>
    Task<string> CreatePaymentManagementSessionAsync(
        string stripeCustomerId,
        CancellationToken ct);

    /// <summary>
    /// The default throws, so gateways that don't override it fail loudly instead of silently
    /// leaving the cancellation in place.
    /// </summary>
    Task<AccountingProviderSubscriptionState> ResumeRenewalAsync(
        string stripeSubscriptionId,
        CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement ResumeRenewalAsync.");
}

/// <summary>
/// Recurring Checkout request. StripeCustomerId is required for ongoing
/// accounting subscriptions; the Application layer creates and persists the
/// customer before checkout rather than passing a mutable UI snapshot here.
/// </summary>
public sealed record AccountingCheckoutRequest(
    string AccountingTenantId,
    string StripeCustomerId,
    string PlanKey,
    string StripePriceId,
    string RequestedByUserId);
