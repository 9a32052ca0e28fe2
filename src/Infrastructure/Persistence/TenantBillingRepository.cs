/*
 * Reads and writes a tenant's single row in tenant_billing through Dapper. Every command uses the
 * connection and transaction of the injected unit of work, so each query and write joins whatever
 * transaction that unit has open. Reads map aliased columns onto domain types and return null when
 * the tenant has no row. Writes either upsert on tenant_id or update an existing row, and report
 * whether any row was affected.
 */
using Dapper;

using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantBillingRepository : ITenantBillingRepository
{
    /// <summary>
    /// Connection and Transaction are read from this at each call, so a method runs inside whatever
    /// transaction the unit holds at that moment.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public TenantBillingRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task<TenantBillingInfo?> GetBillingAsync(string tenantId, CancellationToken ct)
    {
        // Each alias matches a property name on the target type so Dapper can map the column. The
        // limit 1 guards QuerySingleOrDefaultAsync, which throws on more than one row and yields
        // null on none.
        const string sql = @"
select plan_key as PlanKey,
       user_limit as UserLimit
from tenant_billing
where tenant_id = @TenantId
limit 1;";

        return _uow.Connection.QuerySingleOrDefaultAsync<TenantBillingInfo>(
            new CommandDefinition(sql, new { TenantId = tenantId }, transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));
    }


    public Task<TenantSubscriptionState?> GetSubscriptionStateAsync(string tenantId, CancellationToken ct)
    {
        // Uses the same single-row pattern as the plan lookup, but reads the full subscription
        // picture, including any scheduled plan change and the cancel-at-period-end flag.
        const string sql = @"
select plan_key as PlanKey,
       status as Status,
       current_period_end_utc as CurrentPeriodEndUtc,
       stripe_subscription_id as StripeSubscriptionId,
       pending_plan_key as PendingPlanKey,
       pending_plan_effective_utc as PendingPlanEffectiveUtc,
       created_utc as CreatedUtc,
       updated_utc as UpdatedUtc,
       cancel_at_period_end as CancelAtPeriodEnd
from tenant_billing
where tenant_id = @TenantId
limit 1;";

        return _uow.Connection.QuerySingleOrDefaultAsync<TenantSubscriptionState>(
            new CommandDefinition(sql, new { TenantId = tenantId }, transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    public Task<TenantStripeInfo?> GetStripeInfoAsync(string tenantId, CancellationToken ct)
    {
        const string sql = @"
select stripe_customer_id as StripeCustomerId
from tenant_billing
where tenant_id = @TenantId
limit 1;";

        return _uow.Connection.QuerySingleOrDefaultAsync<TenantStripeInfo>(
            new CommandDefinition(sql, new { TenantId = tenantId }, transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    public async Task<bool> UpsertStripeCustomerAsync(string tenantId, string stripeCustomerId, CancellationToken ct)
    {
        // On conflict only stripe_customer_id and updated_utc change, so the plan, status and
        // pending fields keep their values. A new row gets column defaults for everything but
        // these two values.
        const string sql = @"
insert into tenant_billing (tenant_id, stripe_customer_id)
values (@TenantId, @StripeCustomerId)
on conflict (tenant_id)
do update set
    stripe_customer_id = excluded.stripe_customer_id,
    updated_utc = now();";

        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { TenantId = tenantId, StripeCustomerId = stripeCustomerId }, transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));

        return affected > 0;
    }

    /// <summary>
    /// Overwrites plan, status and period end from the caller. It always clears any pending plan
    /// change and resets cancel_at_period_end. Null customer or subscription ids keep the stored
    /// ones through coalesce. For example, passing stripeSubscriptionId null keeps an existing id,
    /// while a null currentPeriodEndUtc does replace the stored date with null.
    /// </summary>
    public async Task<bool> UpsertStripeSubscriptionAsync(
        string tenantId,
        string planKey,
        string status,
        string? stripeCustomerId,
        string? stripeSubscriptionId,
        DateTime? currentPeriodEndUtc,
        CancellationToken ct)
    {
        // NOTE: we store status as the enum type stripe_subscription_status.
        // We cast the incoming text value to that enum type explicitly.
        const string sql = @"
insert into tenant_billing
(
    tenant_id,
    plan_key,
    status,
    stripe_customer_id,
    stripe_subscription_id,
    current_period_end_utc,
    pending_plan_key,
    pending_plan_effective_utc
)
values
(
    @TenantId,
    @PlanKey,
    @Status::stripe_subscription_status,
    @StripeCustomerId,
    @StripeSubscriptionId,
    @CurrentPeriodEndUtc,
    null,
    null
)
on conflict (tenant_id)
do update set
    plan_key = excluded.plan_key,
    status = excluded.status,
    stripe_customer_id = coalesce(excluded.stripe_customer_id, tenant_billing.stripe_customer_id),
    stripe_subscription_id = coalesce(excluded.stripe_subscription_id, tenant_billing.stripe_subscription_id),
    current_period_end_utc = excluded.current_period_end_utc,
    cancel_at_period_end = false,
    pending_plan_key = null,
    pending_plan_effective_utc = null,
    updated_utc = now();";

        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    PlanKey = planKey,
                    Status = status,
                    StripeCustomerId = stripeCustomerId,
                    StripeSubscriptionId = stripeSubscriptionId,
                    CurrentPeriodEndUtc = currentPeriodEndUtc
                },
                transaction: _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));

        return affected > 0;
    }

    public async Task<bool> SetPendingPlanAsync(
        string tenantId,
        string planKey,
        DateTime? effectiveUtc,
        CancellationToken ct)
    {
        // This is a plain update with no insert, so a tenant without a row matches nothing and the
        // method returns false. A null effectiveUtc stores null as the effective time.
        const string sql = @"
update tenant_billing
set pending_plan_key = @PlanKey,
    pending_plan_effective_utc = @EffectiveUtc,
    updated_utc = now()
where tenant_id = @TenantId;";

        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, PlanKey = planKey, EffectiveUtc = effectiveUtc },
                transaction: _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));

        return affected > 0;
    }

    public async Task<bool> ClearPendingPlanAsync(string tenantId, CancellationToken ct)
    {
        // Matching a row whose pending fields are already null still counts as affected, so true
        // means the row exists, not that something changed.
        const string sql = @"
update tenant_billing
set pending_plan_key = null,
    pending_plan_effective_utc = null,
    updated_utc = now()
where tenant_id = @TenantId;";

        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId },
                transaction: _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));

        return affected > 0;
    }

    public async Task<bool> UpsertPlanAsync(string tenantId, string planKey, CancellationToken ct)
    {
        // Only a new row gets status 'active'. On conflict only plan_key changes, so an existing
        // subscription status is left as it was.
        const string sql = @"
insert into tenant_billing (tenant_id, plan_key, status)
values (@TenantId, @PlanKey, 'active')
on conflict (tenant_id)
do update set
    plan_key = excluded.plan_key,
    updated_utc = now();";

        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { TenantId = tenantId, PlanKey = planKey }, transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Reports whether the insert or update touched a row.
        return affected > 0;
    }

}
