using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Applies accounting-product Stripe events.
///
/// Kept apart from <see cref="BillingWebhookOrchestrationService"/>: that
/// service handles the platform product — shared users, per-record pack
/// credits, a flat invoice quota — while capacity here is pooled per tenant,
/// renews monthly on Stripe's billing cycle, and is granted idempotently per
/// invoice rather than per checkout. Receiving, verifying, durably persisting and
/// FIFO ordering of the Stripe event remain the transport boundary's job; the
/// consumer holds its own at-least-once replay guards (event id, invoice id,
/// compare-and-set), so a redelivery changes nothing.
/// </summary>
public sealed class AccountingSubscriptionWebhookService
{
    /// <summary>
    /// invoice.paid reasons that fund capacity.
    ///
    /// subscription_update is excluded: when a plan is upgraded or downgraded
    /// mid-cycle Stripe issues a prorated invoice under that reason, and it is
    /// not the moment the new cycle begins — applying it would move
    /// current_period_end early and grant a second cycle of capacity before the
    /// renewal date. A plan change is picked up instead by the
    /// customer.subscription.updated event that accompanies it.
    /// </summary>
    private static readonly HashSet<string> GrantingBillingReasons = new(StringComparer.Ordinal)
    {
        // $0 starter signup (trial no-card, or the $1 verification form). The
        // customer cannot pay, so the $0 cycle starts with its first invoice;
        // this must be the only path that starts it, or the tenant gets two
        // overlapping cycles — the first never closed.
        "subscription_create",
        "subscription_cycle",
    };
    private readonly IUnitOfWork _uow;
    private readonly IAccountingSubscriptionRepository _subscriptions;
    private readonly IAccountingProcessingAdministrationRepository _pool;
    private readonly AccountingSubscriptionPlanCatalog _catalog;
    private readonly IPlanCatalogRepository? _plans;

    /// <param name="plans">
    /// When <c>AccountingCommercialForm:Engine</c> is on, the grant pins the
    /// plan this invoice bought so plan changes take effect at the next renewal.
    /// Null when the engine is off — the legacy path writes nothing here.
    /// </param>
    public AccountingSubscriptionWebhookService(
        IUnitOfWork uow,
        IAccountingSubscriptionRepository subscriptions,
        IAccountingProcessingAdministrationRepository pool,
        AccountingSubscriptionPlanCatalog catalog,
        IPlanCatalogRepository? plans = null)
    {
        _uow = uow;
        _subscriptions = subscriptions;
        _pool = pool;
        _catalog = catalog;
        _plans = plans;
    }

    /// <summary>
    /// Refreshes the cached plan catalog, then delegates to
    /// <see cref="HandleCoreAsync"/>.
    ///
    /// The price → credits mapping comes from plans.json, which an operator
    /// edits at a different time from a Stripe plan change. Without a refresh a
    /// subscription created or renewed against a repriced version would be
    /// granted the old credits; this re-checks the file at most once per
    /// cache-refresh window and preserves the last good catalog if the file is
    /// unreadable.
    /// </summary>
    public async Task<AccountingSubscriptionWebhookResult> HandleAsync(AccountingSubscriptionEvent evt, CancellationToken ct)
    {
        // Awaited before dispatch so both price lookups and credit amounts below read the
        // refreshed catalog.
        await _catalog.EnsureFreshAsync(ct);
        return await HandleCoreAsync(evt, ct);
    }

    /// <summary>
    /// Checked in this order; the parser sets at most one payload, so the order only matters if
    /// that ever changes.
    /// </summary>
    private Task<AccountingSubscriptionWebhookResult> HandleCoreAsync(AccountingSubscriptionEvent evt, CancellationToken ct) => evt switch
    {
        { Checkout: { } checkout } => CheckoutCompletedAsync(checkout, ct),
        { Invoice: { } invoice } => InvoicePaidAsync(evt, invoice, ct),
        { Subscription: { } subscription } => SubscriptionChangedAsync(evt, subscription, ct),
        _ => Task.FromResult(Ignored($"{evt.Type} ignored: unsupported event type.")),
    };

    private async Task<AccountingSubscriptionWebhookResult> CheckoutCompletedAsync(
        AccountingCheckoutCompletedPayload p, CancellationToken ct)
    {
        // Ordinal exact match: any other checkout in the account, including one with no metadata,
        // is left alone.
        if (!string.Equals(p.Operation, "accounting_subscription_checkout", StringComparison.Ordinal))
            return Ignored("checkout.session.completed ignored: not an accounting subscription checkout.");

        // Mode is verified, and the customer and subscription are required. Binding a customer
        // id alone would make a session the tenant merely opens before paying look completed.
        if (p.Mode is not "subscription"
            || Blank(p.TenantId) || Blank(p.CustomerId) || Blank(p.SubscriptionId) || Blank(p.SessionId)
            || _catalog.FindByKey(p.PlanKey) is null)
        {
            return Ignored("accounting checkout ignored: incomplete or unknown payload.");
        }

        _uow.Begin();
        try
        {
            AccountingSubscription? row = await _subscriptions.GetAsync(p.TenantId!, ct);
            // The customer must belong to the tenant — binding anything else to it would
            // let a crafted completion event attach a foreign customer.
            if (row is null || !string.Equals(row.StripeCustomerId, p.CustomerId, StringComparison.Ordinal))
            {
                // Committed, not rolled back, because the read changed nothing and the unit of
                // work must still be closed.
                _uow.Commit();
                return Ignored("accounting checkout ignored: customer does not belong to the tenant.");
            }

            // A false result means the row already holds a live binding; the read above has
            // already proved the customer matches.
            bool bound = await _subscriptions.TryBindSubscriptionAsync(p.TenantId!, p.CustomerId!, p.SubscriptionId!, ct);
            _uow.Commit();
            // Not an error: a later session, or invoice.paid arriving first, may already hold the binding.
            return bound
                ? Handled($"Accounting subscription bound. TenantId={p.TenantId}")
                : Ignored($"accounting checkout ignored: a live subscription is already bound. TenantId={p.TenantId}");
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    private async Task<AccountingSubscriptionWebhookResult> InvoicePaidAsync(
        AccountingSubscriptionEvent evt, AccountingInvoicePaidPayload p, CancellationToken ct)
    {
        if (p.BillingReason is null || !GrantingBillingReasons.Contains(p.BillingReason))
            return Ignored($"invoice.paid ignored: billing reason '{p.BillingReason}' does not fund capacity.");

        // Lines whose price is not in the catalog (tax, add-ons, other products) are dropped
        // before counting.
        var catalogLines = p.Lines
            .Select(line => (Line: line, Plan: _catalog.FindByPriceId(line.PriceId)))
            .Where(x => x.Plan is not null)
            .ToList();

        if (catalogLines.Count == 0)
            return Ignored("invoice.paid ignored: not an accounting subscription invoice.");
        // Two plan lines could fund two different amounts, so the whole invoice is refused rather
        // than granting either.
        if (catalogLines.Count > 1)
            return Ignored("invoice.paid ignored: more than one accounting plan line; refusing to guess.");

        var (line, plan) = catalogLines[0];
        AccountingInvoiceLine resolvedLine = line;
        if (Blank(p.InvoiceId) || Blank(p.CustomerId) || Blank(p.SubscriptionId)
            || p.AmountPaidMinor < 0 || Blank(p.Currency)
            || resolvedLine.PeriodStartUtc is not { } start || resolvedLine.PeriodEndUtc is not { } end
            || end <= start)
        {
            // end <= start rejects a zero-length or inverted period, which would otherwise write
            // an empty cycle.
            return Ignored("invoice.paid ignored: incomplete payload.");
        }

        _uow.Begin();
        try
        {
            AccountingSubscription? row = await _subscriptions.GetBySubscriptionIdAsync(p.SubscriptionId!, ct);
            bool bindFirst = false;

            if (row is null)
            {
                // First invoice for this subscription: checkout.session.completed is not
                // guaranteed to have been delivered before invoice.paid, so the tenant is
                // recovered from the Stripe customer the session created.
                row = await _subscriptions.GetByCustomerIdAsync(p.CustomerId!, ct);
                if (row is null)
                {
                    _uow.Commit();
                    return Ignored("invoice.paid ignored: unknown customer.");
                }

                // Only a row with no subscription, or one whose last subscription ended, takes a
                // new binding; a live one under another id keeps it.
                bindFirst = row.StripeSubscriptionId is null
                    || row.Status is "inactive" or "canceled";
            }

            if (bindFirst && !await _subscriptions.TryBindSubscriptionAsync(
                    row.AccountingTenantId, p.CustomerId!, p.SubscriptionId!, ct))
            {
                // Throwing rolls back, so the event can be replayed instead of granting capacity
                // to an unbound tenant.
                throw new InvalidOperationException("Accounting subscription could not be bound to its first paid invoice.");
            }

            // A fresh binding ignores any earlier pin so the first cycle is priced by the price
            // the tenant just paid.
            Guid? pin = bindFirst ? null : await _catalog.GetPinAsync(row.AccountingTenantId, ct);
            // Falls back to the plan matched by price when the pin resolves nothing.
            plan = _catalog.ResolveInvoicePlan(line.PriceId, pin) ?? plan;
            bool recorded = await _subscriptions.TryRecordGrantAsync(
                new AccountingSubscriptionGrantRequest(
                    AccountingTenantId: row.AccountingTenantId,
                    StripeInvoiceId: p.InvoiceId!,
                    StripeSubscriptionId: p.SubscriptionId!,
                    PlanKey: plan.Key,
                    PeriodStartUtc: start,
                    PeriodEndUtc: end,
                    // This cycle's funded amounts; the spendable balance is the carried total
                    // plus these, recorded in the same transaction.
                    IngestionCredits: plan.MonthlyIngestionCredits,
                    ReprocessCredits: plan.MonthlyReprocessCredits,
                    AmountPaidMinor: p.AmountPaidMinor,
                    Currency: p.Currency!,
                    StripeEventId: evt.Id)
                { IngestionPooled = false },
                ct);

            // False means this invoice id already has a grant, so no credit or cycle change
            // follows.
            if (!recorded)
            {
                // The invoice was granted already.
                _uow.Commit();
                return Handled($"Invoice already granted. InvoiceId={p.InvoiceId}");
            }

            // Only reprocess credits go to the pool here; ingestion credits are carried on the
            // grant itself, which is recorded non-pooled.
            await _pool.CreditPoolAsync(row.AccountingTenantId, 0, plan.MonthlyReprocessCredits, ct);

            // Only the live cycle may move the next expected invoice. This runs after
            // the grant above, so a redelivered or stale renewal credits capacity exactly
            // once — TryRecordGrantAsync rejects it before reaching this statement.
            if (bindFirst || string.Equals(row.StripeSubscriptionId, p.SubscriptionId, StringComparison.Ordinal))
            {
                // Skipped for an invoice from a subscription other than the bound one, so it still
                // funds credits without moving the live cycle.
                await _subscriptions.ApplyPaidInvoiceAsync(
                    row.AccountingTenantId, p.SubscriptionId!, plan.Key, start, end, evt.Id, evt.CreatedUtc, ct);

                // Pin the version this invoice bought, so an operator changing the plan
                // mid-cycle does not re-price capacity already paid for.
                if (_plans is not null && plan.VersionId is { } pinVersion)
                    await _plans.SetPinAsync(row.AccountingTenantId, pinVersion, null, ct);
            }

            // Commit comes last so the grant, pool credit, cycle and pin are stored together or
            // not at all.
            _uow.Commit();
            return new AccountingSubscriptionWebhookResult(
                BillingWebhookHandleStatus.handled,
                $"Accounting capacity granted. TenantId={row.AccountingTenantId} InvoiceId={p.InvoiceId} PlanKey={plan.Key}",
                GrantedPlanKey: plan.Key,
                GrantedIngestionCredits: plan.MonthlyIngestionCredits);
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    private async Task<AccountingSubscriptionWebhookResult> SubscriptionChangedAsync(
        AccountingSubscriptionEvent evt, AccountingSubscriptionChangedPayload p, CancellationToken ct)
    {
        if (Blank(p.SubscriptionId))
            return Ignored($"{evt.Type} ignored: missing subscription id.");

        // customer.subscription.deleted means the subscription ended, whatever
        // status field the object still carries for a moment.
        string status = evt.Type == "customer.subscription.deleted"
            ? "canceled"
            : BillingWebhookOrchestrationService.MapStripeStatus(p.Status);

        _uow.Begin();
        try
        {
            // False covers both an unknown subscription and an event older than the stored state;
            // both are acknowledged without change.
            bool applied = await _subscriptions.SynchronizeAsync(
                p.SubscriptionId!, status, p.CurrentPeriodEndUtc, p.CancelAtPeriodEnd,
                evt.Id, evt.CreatedUtc, ct);
            _uow.Commit();

            return applied
                ? Handled($"Accounting subscription synchronized. EventId={evt.Id}")
                : Ignored($"{evt.Type} ignored: unknown subscription or a newer state was already applied.");
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);

    private static AccountingSubscriptionWebhookResult Handled(string message) =>
        new(BillingWebhookHandleStatus.handled, message);

    private static AccountingSubscriptionWebhookResult Ignored(string message) =>
        new(BillingWebhookHandleStatus.ignored, message);
}

/// <summary>Result of one accounting webhook event; mirrors the platform shape.</summary>
public sealed record AccountingSubscriptionWebhookResult(
    BillingWebhookHandleStatus Status,
    string Message,
    string? GrantedPlanKey = null,
    int GrantedIngestionCredits = 0);
