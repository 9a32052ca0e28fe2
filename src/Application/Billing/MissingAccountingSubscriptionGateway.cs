/*
 * Implements the accounting-subscription gateway for a host with no payment provider. It reports
 * payment management as unavailable, and each of its five commands throws a NotSupportedException
 * built by NotConfigured.
 */
using PririVel.Abstractions.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// The gateway of a host that doesn't own the firm plans. It declines the
/// provider-backed commands.
/// </summary>
public sealed class MissingAccountingSubscriptionGateway : IAccountingSubscriptionGateway
{
    /// <summary>
    /// Callers can check this false flag before offering payment management, instead of meeting the
    /// exception.
    /// </summary>
    public bool IsPaymentManagementAvailable => false;

    /// <summary>
    /// The member is not async, so the exception is thrown by the call itself rather than stored in
    /// a returned task.
    /// </summary>
    public Task<string> CreateCustomerAsync(string accountingTenantId, string displayName, CancellationToken ct) =>
        throw NotConfigured();

    public Task<string> CreateCheckoutSessionAsync(AccountingCheckoutRequest request, CancellationToken ct) =>
        throw NotConfigured();

    public Task<AccountingProviderSubscriptionState> ChangePlanAtNextRenewalAsync(
        string stripeSubscriptionId, string stripePriceId, CancellationToken ct) =>
        throw NotConfigured();

    public Task<AccountingProviderSubscriptionState> ScheduleCancellationAtPeriodEndAsync(
        string stripeSubscriptionId, CancellationToken ct) =>
        throw NotConfigured();

    public Task<string> CreatePaymentManagementSessionAsync(
        string stripeCustomerId, CancellationToken ct) =>
        throw NotConfigured();

    /// <summary>
    /// Each call builds a new exception instance with the same message.
    /// </summary>
    private static NotSupportedException NotConfigured() =>
        new("This host does not provide an accounting-subscription payment gateway.");
}
