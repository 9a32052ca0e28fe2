/*
 * Lets administrators of an accounting tenant see and manage its paid subscription with the
 * payment provider: an overview of plan, capacity, credits and allowed actions, starting a
 * checkout, scheduling a plan change or cancellation for the renewal, taking a cancellation back,
 * and opening a payment management page. Every public method first checks the caller's tenant role
 * through RequireAdministratorAsync. Gateway calls go through Provider, which turns unexpected
 * failures into a ProviderUnavailable error, and local writes go through InTransactionAsync on the
 * shared unit of work. Plan changes, cancellations and resumptions ask the provider first and
 * record the result locally only after the provider's answer matches the request.
 */
using PririVel.Abstractions.Billing;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Options;

namespace PririVel.Application.Billing;

public sealed class AccountingSubscriptionService
{
    private readonly ITenantRepository _tenants;
    private readonly IAccountingSubscriptionRepository _subscriptions;
    /// <summary>
    /// Read only by the overview, for the remaining ingestion and reprocess credits.
    /// </summary>
    private readonly IAccountingProcessingReadRepository _pool;
    /// <summary>
    /// Read only by checkout, to reuse a Stripe customer that the tenant's direct billing already
    /// holds.
    /// </summary>
    private readonly ITenantBillingRepository _directBilling;
    private readonly CompanyExperienceContextResolver _experienceContext;
    private readonly IAccountingSubscriptionGateway _gateway;
    private readonly AccountingSubscriptionPlanCatalog _catalog;
    private readonly IUnitOfWork _uow;
    private readonly IAccountingFirmVerificationRepository _verification;
    /// <summary>
    /// Optional; when absent, the overview reports no resources and no usage period.
    /// </summary>
    private readonly AccountingFirmEntitlementService? _entitlement;

    public AccountingSubscriptionService(
        ITenantRepository tenants,
        IAccountingSubscriptionRepository subscriptions,
        IAccountingProcessingReadRepository pool,
        ITenantBillingRepository directBilling,
        CompanyExperienceContextResolver experienceContext,
        IAccountingSubscriptionGateway gateway,
        AccountingSubscriptionPlanCatalog catalog,
        IUnitOfWork uow,
        IAccountingFirmVerificationRepository verification,
        AccountingFirmEntitlementService? entitlement = null)
    {
        _tenants = tenants;
        _subscriptions = subscriptions;
        _pool = pool;
        _directBilling = directBilling;
        _experienceContext = experienceContext;
        _gateway = gateway;
        _catalog = catalog;
        _uow = uow;
        _verification = verification;
        _entitlement = entitlement;
    }

    /// <summary>
    /// The accounting tenant's situation for its administrators and guardians.
    /// </summary>
    public async Task<AccountingSubscriptionOverview> GetOverviewAsync(
        string actorUserId,
        string accountingTenantId,
        CancellationToken ct)
    {
        // The role check runs before anything is read, and the catalog is refreshed before any
        // plan lookup below.
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        await _catalog.EnsureFreshAsync(ct);

        var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
        var live = IsLive(subscription);
        // A record without a provider subscription id, such as one holding only a customer linked
        // during checkout, reports "none" whatever its stored status.
        var status = subscription?.StripeSubscriptionId is null ? "none" : subscription.Status;
        // The governing plan is looked up when the subscription is live or a plan key is recorded;
        // a record that is neither yields no current plan.
        var current = !live && subscription?.PlanKey is null
            ? null
            : await _catalog.GetGoverningAsync(accountingTenantId, subscription?.PlanKey, ct);
        // A pending plan is shown only for a live subscription, and only if its key is still
        // purchasable for this tenant; otherwise FindPurchasable gives null.
        var pending = live
            ? _catalog.FindPurchasable(subscription?.PendingPlanKey, accountingTenantId)
            : null;

        var pool = await _pool.GetPoolAsync(accountingTenantId, ct);
        // Capacity needs both period bounds; if either is missing, the view reports zero purchased
        // and zero used credits.
        var capacity = subscription?.CurrentPeriodStartUtc is { } periodStart
            && subscription.CurrentPeriodEndUtc is { } periodEnd
                ? await _subscriptions.GetCapacityAsync(accountingTenantId, periodStart, periodEnd, ct)
                : new AccountingSubscriptionCapacity(0, 0, 0);

        var context = await _experienceContext.ResolveAsync(accountingTenantId, ct);
        var sponsored = context.Mode == CompanyCommercialMode.AccountingSponsored;
        var offeredPlans = _catalog.PurchasableFor(accountingTenantId);
        // The pending plan wins over the current one, so the plan list marks as Current the plan
        // that will apply after renewal. Example: current "basic" with pending "pro" marks "pro"
        // as Current.
        var effectiveKey = pending?.Key ?? current?.Key;
        // Only these two statuses allow a plan change, matching the check in ChangePlanAsync.
        var modifiable = status == "active" || status == "trialing";
        var withProviderLink = live && subscription?.StripeSubscriptionId is not null;

        IReadOnlyList<AccountingFirmResourceView> resources;
        AccountingUsagePeriod? usagePeriod;
        if (_entitlement is null)
        {
            resources = Array.Empty<AccountingFirmResourceView>();
            usagePeriod = null;
        }
        else
        {
            (resources, usagePeriod) = await _entitlement.ResourcesAsync(accountingTenantId, ct);
        }

        // CanSubscribe needs at least one offered plan, no live subscription and a company that is
        // not sponsored. CanChangePlan needs more than one offered plan, because a switch needs
        // another plan to go to. CanManagePayment depends only on gateway support and a stored
        // customer, not on the subscription being live.
        return new AccountingSubscriptionOverview(
            status,
            current is null ? null : View(current, current, live),
            pending is null ? null : View(pending, current, live),
            subscription?.CurrentPeriodStartUtc,
            subscription?.CurrentPeriodEndUtc,
            subscription?.CancelAtPeriodEnd ?? false,
            new AccountingSubscriptionCapacityView(
                capacity.PurchasedIngestionCredits,
                capacity.UsedIngestionCredits,
                pool.RemainingIngestionCredits,
                pool.RemainingReprocessCredits),
            Plans: offeredPlans.Select(plan => View(plan, current, live, effectiveKey)).ToList(),
            CanSubscribe: offeredPlans.Count > 0 && !live && !sponsored,
            CanChangePlan: withProviderLink && modifiable && !subscription!.CancelAtPeriodEnd && offeredPlans.Count > 1,
            CanCancel: withProviderLink && !subscription!.CancelAtPeriodEnd,
            CanManagePayment: _gateway.IsPaymentManagementAvailable
                && !string.IsNullOrWhiteSpace(subscription?.StripeCustomerId))
        {
            // The verification view is set through the initializer, so its repository read happens
            // while the overview is being built.
            Verification = AccountingFirmVerificationService.ToView(
                await _verification.GetCurrentAsync(accountingTenantId, ct)),
            Resources = resources,
            UsagePeriod = usagePeriod,
        };
    }

    /// <summary>
    /// Opens a checkout for the accounting tenant. The customer is created and linked here,
    /// before the provider is asked: the provider only builds the session page, and a customer
    /// that exists here can be reconciled to its subscription even when that page is
    /// abandoned before any subscription is created.
    /// </summary>
    public async Task<string> StartCheckoutAsync(
        string actorUserId, string accountingTenantId, string planKey, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        await _catalog.EnsureFreshAsync(ct);
        // Plans are looked up per tenant, so a key that exists in the catalog but is not offered
        // to this tenant is also rejected here.
        var plan = _catalog.FindPurchasable(planKey, accountingTenantId)
            ?? throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.PlanUnavailable, "The requested plan is not available.");

        // A company sponsored by an accounting firm never pays for itself: the sponsoring
        // firm bills it through its office.
        var context = await _experienceContext.ResolveAsync(accountingTenantId, ct);
        // The sponsored check comes before the live check, so a sponsored company gets the context
        // error even if it holds a live subscription.
        if (context.Mode == CompanyCommercialMode.AccountingSponsored)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.CommercialContextIncompatible,
                "A company sponsored by an accounting firm cannot subscribe as an accounting firm.");
        }

        var existing = await _subscriptions.GetAsync(accountingTenantId, ct);
        // Only a live subscription blocks checkout; an ended one, or a record holding only a
        // customer, continues and keeps its customer.
        if (IsLive(existing))
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.NotAllowedInCurrentState,
                "An accounting subscription already exists; change its plan instead.");
        }

        // A firm that has not been approved consumes credits from the platform before having
        // any legal status, so approval is a condition of the first subscription. The request
        // is registered in the same step, which is the only place a firm can know it has to ask.
        if (!await _verification.IsVerifiedAsync(accountingTenantId, ct))
        {
            // The request runs in its own transaction, which commits before the exception below,
            // so it stays registered even though this call fails.
            await InTransactionAsync(() => _verification.EnsureRequestedAsync(accountingTenantId, actorUserId, null, ct));
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.FirmNotVerified,
                "The accounting firm must be verified before subscribing. A verification request was registered.");
        }

        // Source order for the customer: this subscription record, then direct billing, then a new
        // provider customer.
        var customerId = existing?.StripeCustomerId;
        if (string.IsNullOrWhiteSpace(customerId))
        {
            // A parent subscription already carries the provider customer; sharing it gives
            // the firm a single Stripe customer across both commercial models.
            var billing = await _directBilling.GetStripeInfoAsync(accountingTenantId, ct);
            customerId = billing?.StripeCustomerId;
            if (string.IsNullOrWhiteSpace(customerId))
            {
                var tenant = await _tenants.GetByIdAsync(accountingTenantId, ct);
                // The customer is named after the tenant; a missing tenant passes a null name.
                customerId = await Provider(() => _gateway.CreateCustomerAsync(
                    accountingTenantId, tenant?.Name, ct));
            }

            // The customer is linked and committed before the checkout session is created.
            await InTransactionAsync(() => _subscriptions.EnsureCustomerAsync(
                accountingTenantId, customerId, ct));

            // If another request raced ahead and linked a customer first, this one adopts it
            // rather than billing the firm under two providers.
            existing = await _subscriptions.GetAsync(accountingTenantId, ct);
            // If the re-read finds no record, the locally chosen customer is kept.
            customerId = existing?.StripeCustomerId ?? customerId;
        }

        // Returns the gateway's string for the session; the plan key, price id and acting user are
        // passed along with the customer.
        return await Provider(() => _gateway.CreateCheckoutSessionAsync(new AccountingCheckoutRequest(
            accountingTenantId, customerId, plan.Key, plan.StripePriceId, actorUserId), ct));
    }

    /// <summary>
    /// Schedules a plan change at the next renewal: the firm keeps its current allowance and
    /// plan until then. The pending plan is only recorded once the provider confirms that the
    /// change is taken into account for the next renewal.
    /// </summary>
    public async Task ChangePlanAsync(
        string actorUserId, string accountingTenantId, string planKey, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        await _catalog.EnsureFreshAsync(ct);
        var plan = _catalog.FindPurchasable(planKey, accountingTenantId)
            ?? throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.PlanUnavailable, "The requested plan is not available.");

        var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
        // The same conditions as CanChangePlan in the overview, apart from the count of offered
        // plans.
        if (!IsLive(subscription)
            || subscription!.StripeSubscriptionId is null
            || !(subscription.Status == "active" || subscription.Status == "trialing")
            || subscription.CancelAtPeriodEnd)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.NotAllowedInCurrentState,
                "The plan can only be changed on an active subscription that is not scheduled to end.");
        }

        // The comparison uses the plan that will apply at renewal, ignoring case. Example: current
        // "pro" with no pending plan and a request for "PRO" returns here. Current "pro" with
        // pending "basic" and a request for "pro" continues, and the pending plan is cleared
        // below.
        if (string.Equals(subscription.PendingPlanKey ?? subscription.PlanKey, plan.Key, StringComparison.OrdinalIgnoreCase))
        {
            // The requested plan already applies; repeating the call is a no-op.
            return;
        }

        // The provider is changed before anything is written locally.
        var provider = await Provider(() => _gateway.ChangePlanAtNextRenewalAsync(
            subscription.StripeSubscriptionId, plan.StripePriceId, ct));
        // The price ids are compared exactly, case included, unlike the plan keys above.
        if (!string.Equals(provider.StripePriceId, plan.StripePriceId, StringComparison.Ordinal))
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.ProviderRejected,
                "The provider did not confirm the requested plan.");
        }

        // Asking for the current plan clears a pending change rather than leaving one
        // that would duplicate the current plan.
        var pending = string.Equals(subscription.PlanKey, plan.Key, StringComparison.OrdinalIgnoreCase)
            ? null
            : plan.Key;

        await InTransactionAsync(async () =>
        {
            // Throwing inside the work makes InTransactionAsync roll back and rethrow the
            // exception to the caller.
            if (!await _subscriptions.TrySetPendingPlanAsync(accountingTenantId, subscription.StripeSubscriptionId, pending, ct))
            {
                throw new InvalidOperationException(
                    "The accounting subscription changed while the plan was being updated.");
            }
        });
    }

    /// <summary>
    /// Schedules cancellation at the end of the current period: the firm keeps its allowance
    /// until the period closes.
    /// </summary>
    public async Task ScheduleCancellationAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        // Only the no-subscription outcome becomes an error; an already scheduled cancellation
        // returns without error.
        var outcome = await TryScheduleCancellationAsync(actorUserId, accountingTenantId, ct);
        if (outcome == AccountingCancellationOutcome.NoLiveSubscription)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.NotAllowedInCurrentState,
                "There is no active accounting subscription to cancel.");
        }
    }

    /// <summary>
    /// Schedules the cancellation and reports whether there was anything to schedule, so the
    /// administration interface can show one outcome without treating its own state as an
    /// error.
    /// </summary>
    public async Task<AccountingCancellationOutcome> TryScheduleCancellationAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
        // Both a missing record and a record that is not live give the same outcome, with no
        // provider call.
        if (!IsLive(subscription) || subscription!.StripeSubscriptionId is null)
        {
            return AccountingCancellationOutcome.NoLiveSubscription;
        }

        // An already scheduled cancellation returns before any provider call, so repeating the
        // request is harmless.
        if (subscription.CancelAtPeriodEnd)
        {
            return AccountingCancellationOutcome.AlreadyScheduled;
        }

        var provider = await Provider(() => _gateway.ScheduleCancellationAtPeriodEndAsync(
            subscription.StripeSubscriptionId, ct));
        // The period end is required as well as the flag, because it is the date stored with the
        // cancellation.
        if (!provider.CancelAtPeriodEnd || provider.CurrentPeriodEndUtc is null)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.ProviderRejected,
                "The provider did not confirm the cancellation at the end of the period.");
        }

        // Set inside the transaction lambda and read after it has committed.
        var scheduled = false;
        await InTransactionAsync(async () =>
        {
            scheduled = await _subscriptions.TryScheduleCancellationAsync(
                accountingTenantId, subscription.StripeSubscriptionId,
                provider.CurrentPeriodEndUtc.Value, ct);
        });
        if (!scheduled)
        {
            // The provider confirmed the cancellation, so the repository must already have
            // recorded it.
            subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
            // Only a fresh read showing the cancellation lets the call report success; a missing
            // record or a cleared flag is treated as a concurrent change.
            if (subscription is null || !subscription.CancelAtPeriodEnd)
            {
                throw new InvalidOperationException(
                    "The accounting subscription changed while the cancellation was being scheduled.");
            }
        }
        // Reported both when this call stored the cancellation and when the re-read found it
        // already stored.
        return AccountingCancellationOutcome.Scheduled;
    }

    /// <summary>
    /// Takes back a scheduled cancellation, so the subscription resumes its renewal. Returns
    /// <see langword="false"/> when there is nothing scheduled to take back.
    /// </summary>
    public async Task<bool> ResumeRenewalAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
        // Returns false, with no provider call, when there is no live subscription or no
        // cancellation is scheduled.
        if (!IsLive(subscription) || subscription!.StripeSubscriptionId is null || !subscription.CancelAtPeriodEnd)
        {
            return false;
        }

        var provider = await Provider(() => _gateway.ResumeRenewalAsync(subscription.StripeSubscriptionId, ct));
        // The provider must report the flag cleared before anything is changed locally.
        if (provider.CancelAtPeriodEnd)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.ProviderRejected,
                "The provider did not confirm that the cancellation was taken back.");
        }

        // The repository's result is not inspected; true is returned once the provider has
        // confirmed.
        await InTransactionAsync(() => _subscriptions.TryClearCancellationAsync(
            accountingTenantId, subscription.StripeSubscriptionId, ct));
        return true;
    }

    /// <summary>
    /// Returns the gateway's session string. It needs only a stored customer and gateway support,
    /// not a live subscription, so a firm whose subscription has ended can still open it.
    /// </summary>
    public async Task<string> CreatePaymentManagementSessionAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
        var customerId = subscription?.StripeCustomerId;
        if (!_gateway.IsPaymentManagementAvailable || string.IsNullOrWhiteSpace(customerId))
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.NotAllowedInCurrentState,
                "Payment management is not available for this subscription.");
        }

        return await Provider(() => _gateway.CreatePaymentManagementSessionAsync(customerId, ct));
    }

    /// <summary>
    /// A null record, or one without a provider subscription id, is never live; otherwise the
    /// status decides.
    /// </summary>
    private static bool IsLive(AccountingSubscription? subscription)
        => subscription?.StripeSubscriptionId is not null
            && AccountingSubscriptionStatuses.IsLive(subscription.Status);

    /// <summary>
    /// Without an effective key, the current plan's key decides which plan is marked Current. That
    /// is why the pending view, compared with a different current plan, comes out as an upgrade or
    /// a downgrade.
    /// </summary>
    private AccountingSubscriptionPlanView View(
        AccountingSubscriptionPlanOption plan,
        AccountingSubscriptionPlanOption? current,
        bool live,
        string? effectiveKey = null)
        => new(plan.Key, plan.Label, plan.Description, plan.PriceAmount, plan.Currency,
                plan.MonthlyIngestionCredits, ChangeKind(plan, current, live, effectiveKey))
        {
            MaxActiveClients = plan.MaxActiveClients,
            MaxInternalUsers = plan.MaxInternalUsers,
            MaxClientUsers = plan.MaxClientUsers,
            MonthlyBankImports = plan.MonthlyBankImports,
            MonthlyBankLines = plan.MonthlyBankLines,
        };
    /// <summary>
    /// When nothing is live or there is no current plan, every plan is offered as a subscription.
    /// Otherwise the effective plan is Current, and the others are compared on monthly ingestion
    /// credits with the current plan. Example: current 100 credits, plan 50 gives Downgrade; plans
    /// with 100 or 200 give Upgrade.
    /// </summary>
    private static AccountingPlanChangeKind ChangeKind(
        AccountingSubscriptionPlanOption plan,
        AccountingSubscriptionPlanOption? current,
        bool live,
        string? effectiveKey)
    {
        if (!live || current is null)
        {
            return AccountingPlanChangeKind.Subscribe;
        }

        if (string.Equals(plan.Key, effectiveKey ?? current.Key, StringComparison.OrdinalIgnoreCase))
        {
            return AccountingPlanChangeKind.Current;
        }

        return plan.MonthlyIngestionCredits < current.MonthlyIngestionCredits
            ? AccountingPlanChangeKind.Downgrade
            : AccountingPlanChangeKind.Upgrade;
    }

    private async Task RequireAdministratorAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // A caller with no role in the tenant, or any other role, is refused.
        var allowed = role is TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.superowner;
        if (!allowed)
        {
            // Provider lets this exception type through unchanged, so an authorization failure is
            // never reported as a provider outage.
            throw new UnauthorizedAccessException(
                "Only an accounting tenant owner or administrator can manage the accounting subscription.");
        }
    }

    /// <summary>
    /// Cancellation and authorization exceptions also propagate unchanged; any other failure is
    /// replaced by ProviderUnavailable, and the original exception is not attached.
    /// </summary>
    private static async Task<T> Provider<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        // A business rejection from the provider is passed on as it is, not reported as a
        // provider outage.
        catch (AccountingSubscriptionException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not UnauthorizedAccessException)
        {
            throw new AccountingSubscriptionException(
                AccountingSubscriptionErrorCode.ProviderUnavailable, "The payment provider is unavailable.");
        }
    }

    /// <summary>
    /// Any exception from the work, or from Commit itself, rolls the unit of work back and is
    /// rethrown; cancellation is rolled back the same way.
    /// </summary>
    private async Task InTransactionAsync(Func<Task> work)
    {
        _uow.Begin();
        try
        {
            await work();
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }
}
