// Stands in for Stripe behind the billing ports IAccountingSubscriptionGateway and
// IDirectSubscriptionNonRenewalGateway. It answers unpaid: customers, checkout sessions and portal
// sessions get references, but no payment is ever taken, so no subscription becomes active by itself;
// every subscription it is asked about is unpaid, with no period and no price. Only a test's own call
// (such as a crafted webhook through the project's webhook services) changes the local state.
using System.Security.Cryptography;
using PririVel.Abstractions.Billing;

namespace PririVel.Stubs;

public sealed class BillingGatewayStandIn : IAccountingSubscriptionGateway, IDirectSubscriptionNonRenewalGateway
{
    private const string Unpaid = "unpaid";

    /// <summary>No payment method can be managed where nothing is paid.</summary>
    public bool IsPaymentManagementAvailable => false;

    public Task<string> CreateCustomerAsync(string accountingTenantId, string displayName, CancellationToken ct) =>
        Task.FromResult(Reference("cus"));

    public Task<string> CreateCheckoutSessionAsync(AccountingCheckoutRequest request, CancellationToken ct) =>
        Task.FromResult(Reference("cs"));

    public Task<AccountingProviderSubscriptionState> ChangePlanAtNextRenewalAsync(
        string stripeSubscriptionId, string stripePriceId, CancellationToken ct) =>
        Task.FromResult(AccountingState());

    public Task<AccountingProviderSubscriptionState> ScheduleCancellationAtPeriodEndAsync(
        string stripeSubscriptionId, CancellationToken ct) =>
        Task.FromResult(AccountingState());

    public Task<string> CreatePaymentManagementSessionAsync(string stripeCustomerId, CancellationToken ct) =>
        Task.FromResult(Reference("bps"));

    Task<AccountingProviderSubscriptionState> IAccountingSubscriptionGateway.ResumeRenewalAsync(
        string stripeSubscriptionId, CancellationToken ct) =>
        Task.FromResult(AccountingState());

    public Task<DirectSubscriptionProviderState?> ScheduleNonRenewalAsync(string stripeSubscriptionId, CancellationToken ct) =>
        Task.FromResult<DirectSubscriptionProviderState?>(new(Unpaid, null, false));

    Task<DirectSubscriptionProviderState?> IDirectSubscriptionNonRenewalGateway.ResumeRenewalAsync(
        string stripeSubscriptionId, CancellationToken ct) =>
        Task.FromResult<DirectSubscriptionProviderState?>(new(Unpaid, null, false));

    private static AccountingProviderSubscriptionState AccountingState() => new(Unpaid, null, false, string.Empty);

    private static string Reference(string kind) =>
        $"{kind}_stub_{Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant()}";
}
