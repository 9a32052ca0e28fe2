/*
 * Keeps one subscription ledger row per accounting tenant in Postgres through Dapper, plus a
 * per-invoice grants table and a consumption table that feed the capacity totals. Every command
 * runs on the connection and transaction of the injected unit of work, so the caller's unit of
 * work decides which writes commit together. A row is created by EnsureCustomerAsync and tied to a
 * subscription by TryBindSubscriptionAsync. ApplyPaidInvoiceAsync and SynchronizeAsync then
 * advance it, comparing the stored event creation time and event id so that out-of-order events
 * are detected. The bool-returning updates succeed only when exactly one row changed, so false
 * means a WHERE guard rejected the change or no row matched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence
{
    /// <summary>
    /// Postgres-backed <c>accounting_subscriptions</c> ledger. One row per accounting tenant, linked to its Stripe
    /// customer and subscription.
    /// </summary>
    public sealed class AccountingSubscriptionRepository : IAccountingSubscriptionRepository
    {
        /// <summary>
        /// Supplies both Connection and Transaction to every command here. The repository never
        /// opens, commits or disposes them, so the caller's unit of work must stay open across
        /// these calls.
        /// </summary>
        private readonly IUnitOfWork _uow;
        public AccountingSubscriptionRepository(IUnitOfWork uow) => _uow = uow;

        /// <summary>
        /// Accepts only an event newer than the last recorded one (by creation time, then by event id). While no event
        /// has been recorded, an event that would clear a scheduled cancel-at-period-end is not applied.
        /// </summary>
        private const string NewerEventPredicate = """
            (
                (last_stripe_event_created_utc is null and not (cancel_at_period_end = true and @CancelAtPeriodEnd = false))
                or @EventCreatedUtc > last_stripe_event_created_utc
                or (@EventCreatedUtc = last_stripe_event_created_utc and @EventId > coalesce(last_stripe_event_id, ''))
            )
            """;

        /// <summary>
        /// The row columns, aliased to the domain type's property names.
        /// </summary>
        private const string SelectColumns = """
            accounting_tenant_id AccountingTenantId, plan_key PlanKey, pending_plan_key PendingPlanKey, status Status,
            stripe_customer_id StripeCustomerId, stripe_subscription_id StripeSubscriptionId,
            current_period_start_utc CurrentPeriodStartUtc, current_period_end_utc CurrentPeriodEndUtc,
            cancel_at_period_end CancelAtPeriodEnd
            """;

        /// <summary>
        /// Returns null while the tenant has no row, which is the case until EnsureCustomerAsync
        /// has run for it.
        /// </summary>
        public Task<AccountingSubscription?> GetAsync(string accountingTenantId, CancellationToken ct) =>
            Query($"select {SelectColumns} from accounting_subscriptions where accounting_tenant_id = @Value;", accountingTenantId, ct);

        /// <summary>
        /// Returns null when no row carries this subscription id. If two rows matched,
        /// QuerySingleOrDefaultAsync would throw rather than pick one.
        /// </summary>
        public Task<AccountingSubscription?> GetBySubscriptionIdAsync(string stripeSubscriptionId, CancellationToken ct) =>
            Query($"select {SelectColumns} from accounting_subscriptions where stripe_subscription_id = @Value;", stripeSubscriptionId, ct);

        /// <summary>
        /// Uses the same lookup as the other two, keyed on the customer id that EnsureCustomerAsync
        /// stores.
        /// </summary>
        public Task<AccountingSubscription?> GetByCustomerIdAsync(string stripeCustomerId, CancellationToken ct) =>
            Query($"select {SelectColumns} from accounting_subscriptions where stripe_customer_id = @Value;", stripeCustomerId, ct);

        private Task<AccountingSubscription?> Query(string sql, string value, CancellationToken ct) =>
            _uow.Connection.QuerySingleOrDefaultAsync<AccountingSubscription>(
                new CommandDefinition(sql, new { Value = value }, transaction: _uow.Transaction, cancellationToken: ct));

        /// <summary>
        /// Inserts a row holding only tenant and customer, leaving every other column to the table
        /// defaults. On a repeat call, coalesce keeps the stored customer id. For example, a row
        /// with customer A called again with customer B stays on A and only updated_utc moves, so
        /// the call never fails on an existing tenant.
        /// </summary>
        public Task EnsureCustomerAsync(string accountingTenantId, string stripeCustomerId, CancellationToken ct) =>
            _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                insert into accounting_subscriptions (accounting_tenant_id, stripe_customer_id)
                values (@AccountingTenantId, @StripeCustomerId)
                on conflict (accounting_tenant_id) do update set
                    stripe_customer_id = coalesce(accounting_subscriptions.stripe_customer_id, excluded.stripe_customer_id),
                    updated_utc = now();
                """,
                new { AccountingTenantId = accountingTenantId, StripeCustomerId = stripeCustomerId },
                transaction: _uow.Transaction, cancellationToken: ct));

        /// <summary>
        /// Binding needs the stored customer id to match, so no tenant is bound to a customer other
        /// than its own. All CASE tests read the old stripe_subscription_id, even though this
        /// statement also overwrites it, and a null stored id makes the equality null and so takes
        /// the reset branch. Example: a canceled row bound to subscription X, bound to Y, gets null
        /// plan, period and event markers, status inactive, cancel false, and returns true. Binding
        /// X again keeps every column and also returns true.
        /// </summary>
        public async Task<bool> TryBindSubscriptionAsync(
            string accountingTenantId, string stripeCustomerId, string stripeSubscriptionId, CancellationToken ct) =>
            // A different subscription may only replace a row with no subscription or an inactive or canceled one,
            // and then starts from a reset state. A second checkout therefore cannot take over an active tenant's ledger.
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                update accounting_subscriptions set
                    plan_key = case when stripe_subscription_id = @StripeSubscriptionId then plan_key else null end,
                    pending_plan_key = case when stripe_subscription_id = @StripeSubscriptionId then pending_plan_key else null end,
                    current_period_start_utc = case when stripe_subscription_id = @StripeSubscriptionId then current_period_start_utc else null end,
                    current_period_end_utc = case when stripe_subscription_id = @StripeSubscriptionId then current_period_end_utc else null end,
                    cancel_at_period_end = case when stripe_subscription_id = @StripeSubscriptionId then cancel_at_period_end else false end,
                    status = case when stripe_subscription_id = @StripeSubscriptionId then status else 'inactive' end,
                    last_stripe_event_created_utc = case when stripe_subscription_id = @StripeSubscriptionId then last_stripe_event_created_utc else null end,
                    last_stripe_event_id = case when stripe_subscription_id = @StripeSubscriptionId then last_stripe_event_id else null end,
                    stripe_subscription_id = @StripeSubscriptionId,
                    updated_utc = now()
                where accounting_tenant_id = @AccountingTenantId
                  and stripe_customer_id = @StripeCustomerId
                  and (stripe_subscription_id = @StripeSubscriptionId or stripe_subscription_id is null or status in ('inactive', 'canceled'));
                """,
                new
                {
                    AccountingTenantId = accountingTenantId,
                    StripeCustomerId = stripeCustomerId,
                    StripeSubscriptionId = stripeSubscriptionId,
                }, transaction: _uow.Transaction, cancellationToken: ct))
            == 1;

        /// <summary>
        /// Succeeds only on the subscription currently bound to the tenant, and only while it is
        /// trialing or active, and it overwrites any earlier pending plan. ApplyPaidInvoiceAsync
        /// clears the pending plan once a period-advancing invoice has that plan, and
        /// SynchronizeAsync clears it when the status becomes canceled.
        /// </summary>
        public async Task<bool> TrySetPendingPlanAsync(
            string accountingTenantId, string stripeSubscriptionId, string pendingPlanKey, CancellationToken ct) =>
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                update accounting_subscriptions set pending_plan_key = @PendingPlanKey, updated_utc = now()
                where accounting_tenant_id = @AccountingTenantId and stripe_subscription_id = @StripeSubscriptionId
                  and status in ('trialing', 'active');
                """,
                new
                {
                    AccountingTenantId = accountingTenantId,
                    StripeSubscriptionId = stripeSubscriptionId,
                    PendingPlanKey = pendingPlanKey,
                }, transaction: _uow.Transaction, cancellationToken: ct))
            == 1;

        /// <summary>
        /// Returns false when no cancel is scheduled, so callers can tell a no-op from a change.
        /// Unlike scheduling, it does not check status, and it leaves the event markers untouched.
        /// </summary>
        public async Task<bool> TryClearCancellationAsync(string accountingTenantId, string stripeSubscriptionId, CancellationToken ct) =>
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                update accounting_subscriptions set cancel_at_period_end = false, updated_utc = now() where accounting_tenant_id = @AccountingTenantId and stripe_subscription_id = @StripeSubscriptionId and cancel_at_period_end = true;
                """,
                new { AccountingTenantId = accountingTenantId, StripeSubscriptionId = stripeSubscriptionId }, transaction: _uow.Transaction, cancellationToken: ct))
            == 1;

        /// <summary>
        /// Guarded by cancel_at_period_end = false, so a second call returns false and leaves the
        /// first period end in place. The event markers are not written here. While
        /// last_stripe_event_created_utc is still null, NewerEventPredicate therefore stops
        /// SynchronizeAsync from undoing this flag with an event that reports cancel false.
        /// </summary>
        public async Task<bool> TryScheduleCancellationAsync(
            string accountingTenantId, string stripeSubscriptionId, DateTime currentPeriodEndUtc, CancellationToken ct) =>
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                update accounting_subscriptions set cancel_at_period_end = true, current_period_end_utc = @CurrentPeriodEndUtc, updated_utc = now()
                where accounting_tenant_id = @AccountingTenantId and stripe_subscription_id = @StripeSubscriptionId
                  and status in ('trialing', 'active', 'past_due', 'unpaid') and cancel_at_period_end = false;
                """,
                new
                {
                    AccountingTenantId = accountingTenantId,
                    StripeSubscriptionId = stripeSubscriptionId,
                    CurrentPeriodEndUtc = currentPeriodEndUtc,
                }, transaction: _uow.Transaction, cancellationToken: ct))
            == 1;

        /// <summary>
        /// Parameters bind by name from the grant's properties. On a conflict with the named unique
        /// constraint, the insert does nothing and RETURNING yields no row, so the null Guid gives
        /// false. True therefore means this call created the grant, and a replayed invoice is
        /// reported as false instead of adding credits twice.
        /// </summary>
        public async Task<bool> TryRecordGrantAsync(AccountingSubscriptionGrantRequest grant, CancellationToken ct) =>
            (await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(
                new CommandDefinition(
                    """
                    insert into accounting_subscription_grants
                        (accounting_tenant_id, stripe_invoice_id, stripe_subscription_id, plan_key, period_start_utc, period_end_utc,
                         ingestion_credits, reprocess_credits, amount_paid_minor, currency, stripe_event_id, ingestion_pooled)
                    values
                        (@AccountingTenantId, @StripeInvoiceId, @StripeSubscriptionId, @PlanKey, @PeriodStartUtc, @PeriodEndUtc,
                         @IngestionCredits, @ReprocessCredits, @AmountPaidMinor, @Currency, @StripeEventId, @IngestionPooled)
                    on conflict on constraint ux_accounting_subscription_grants_invoice do nothing
                    returning id;
                    """,
                    grant, transaction: _uow.Transaction, cancellationToken: ct)))
            .HasValue;

        /// <summary>
        /// Example: the stored period ends at T. An invoice ending after T replaces plan, start and
        /// end, and clears the pending plan only when it equals the billed plan. An invoice ending
        /// at or before T leaves those columns alone but can still set active if its event is
        /// newer. The three event-guarded columns repeat one test against old values, so they
        /// change together. With no WHERE guard and no return value, a missing tenant row is
        /// silently left unchanged.
        /// </summary>
        public Task ApplyPaidInvoiceAsync(
            string accountingTenantId, string stripeSubscriptionId, string planKey,
            DateTime periodStartUtc, DateTime periodEndUtc,
            string stripeEventId, DateTime stripeEventCreatedUtc, CancellationToken ct) =>
            // Only a cycle ending after the recorded one advances the plan and period, in one atomic UPDATE: the period
            // end is the guard, so replaying an older invoice can never pull a newer clock back. The status only turns
            // active for an event newer than the last recorded one. The stripe id is filled only when absent.
            _uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                update accounting_subscriptions set
                    plan_key = case when current_period_end_utc is null or @PeriodEndUtc > current_period_end_utc then @PlanKey else plan_key end,
                    pending_plan_key = case when current_period_end_utc is null or @PeriodEndUtc > current_period_end_utc
                                            then case when pending_plan_key = @PlanKey then null else pending_plan_key end
                                            else pending_plan_key end,
                    current_period_start_utc = case when current_period_end_utc is null or @PeriodEndUtc > current_period_end_utc then @PeriodStartUtc else current_period_start_utc end,
                    current_period_end_utc = case when current_period_end_utc is null or @PeriodEndUtc > current_period_end_utc then @PeriodEndUtc else current_period_end_utc end,
                    stripe_subscription_id = coalesce(stripe_subscription_id, @StripeSubscriptionId),
                    status = case when (last_stripe_event_created_utc is null or @EventCreatedUtc > last_stripe_event_created_utc
                                        or (@EventCreatedUtc = last_stripe_event_created_utc and @EventId > coalesce(last_stripe_event_id, '')))
                                  then 'active' else status end,
                    last_stripe_event_id = case when (last_stripe_event_created_utc is null or @EventCreatedUtc > last_stripe_event_created_utc
                                                      or (@EventCreatedUtc = last_stripe_event_created_utc and @EventId > coalesce(last_stripe_event_id, '')))
                                                then @EventId else last_stripe_event_id end,
                    last_stripe_event_created_utc = case when (last_stripe_event_created_utc is null or @EventCreatedUtc > last_stripe_event_created_utc
                                                               or (@EventCreatedUtc = last_stripe_event_created_utc and @EventId > coalesce(last_stripe_event_id, '')))
                                                         then @EventCreatedUtc else last_stripe_event_created_utc end,
                    updated_utc = now()
                where accounting_tenant_id = @AccountingTenantId;
                """,
                new
                {
                    AccountingTenantId = accountingTenantId,
                    StripeSubscriptionId = stripeSubscriptionId,
                    PlanKey = planKey,
                    PeriodStartUtc = periodStartUtc,
                    PeriodEndUtc = periodEndUtc,
                    EventId = stripeEventId,
                    EventCreatedUtc = stripeEventCreatedUtc,
                }, transaction: _uow.Transaction, cancellationToken: ct));

        /// <summary>
        /// The interpolation embeds only the constant predicate, and the inputs stay bound
        /// parameters. Event ids are compared as text. Example: last event at time t with id b, and
        /// incoming at t with id a, fails the predicate and returns false. A null period end keeps
        /// the stored one, but any non-null value replaces it, even an earlier one. A canceled
        /// status also drops the pending plan.
        /// </summary>
        public async Task<bool> SynchronizeAsync(
            string stripeSubscriptionId, string status, DateTime? currentPeriodEndUtc, bool cancelAtPeriodEnd,
            string stripeEventId, DateTime stripeEventCreatedUtc, CancellationToken ct) =>
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                $"""
                update accounting_subscriptions set
                    status = @Status,
                    current_period_end_utc = coalesce(@CurrentPeriodEndUtc, current_period_end_utc),
                    cancel_at_period_end = @CancelAtPeriodEnd,
                    pending_plan_key = case when @Status = 'canceled' then null else pending_plan_key end,
                    last_stripe_event_created_utc = @EventCreatedUtc,
                    last_stripe_event_id = @EventId,
                    updated_utc = now()
                where stripe_subscription_id = @StripeSubscriptionId and {NewerEventPredicate};
                """,
                new
                {
                    StripeSubscriptionId = stripeSubscriptionId,
                    Status = status,
                    CurrentPeriodEndUtc = currentPeriodEndUtc,
                    CancelAtPeriodEnd = cancelAtPeriodEnd,
                    EventId = stripeEventId,
                    EventCreatedUtc = stripeEventCreatedUtc,
                }, transaction: _uow.Transaction, cancellationToken: ct))
            == 1;

        /// <summary>
        /// Without a FROM clause the select always yields one row, which QuerySingleAsync requires.
        /// The window is start-inclusive and end-exclusive: grants are filtered by
        /// period_start_utc, consumption by consumed_utc and kind 'ingestion'. An empty sum becomes
        /// 0. The ::int casts convert each total to int, and Postgres raises an error rather than
        /// wrapping if a total exceeds that range.
        /// </summary>
        public async Task<AccountingSubscriptionCapacity> GetCapacityAsync(
            string accountingTenantId, DateTime periodStartUtc, DateTime periodEndUtc, CancellationToken ct) =>
            await _uow.Connection.QuerySingleAsync<AccountingSubscriptionCapacity>(
                new CommandDefinition(
                    """
                    select
                        coalesce((select sum(ingestion_credits) from accounting_subscription_grants
                                  where accounting_tenant_id = @AccountingTenantId and period_start_utc >= @PeriodStartUtc and period_start_utc < @PeriodEndUtc), 0)::int as PurchasedIngestionCredits,
                        coalesce((select sum(reprocess_credits) from accounting_subscription_grants
                                  where accounting_tenant_id = @AccountingTenantId and period_start_utc >= @PeriodStartUtc and period_start_utc < @PeriodEndUtc), 0)::int as PurchasedReprocessCredits,
                        coalesce((select sum(quantity) from accounting_processing_consumptions
                                  where accounting_tenant_id = @AccountingTenantId and kind = 'ingestion' and consumed_utc >= @PeriodStartUtc and consumed_utc < @PeriodEndUtc), 0)::int as UsedIngestionCredits;
                    """,
                    new { AccountingTenantId = accountingTenantId, PeriodStartUtc = periodStartUtc, PeriodEndUtc = periodEndUtc },
                    transaction: _uow.Transaction, cancellationToken: ct));
    }
}
