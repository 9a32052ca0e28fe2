/*
 * Reads credit balances and monthly client allowances for dashboards, using plain selects on the
 * unit of work's connection. GetPoolAsync combines the firm pool with the subscription grants that
 * are currently running. The allowance methods read the stored per-month rows. When no row exists
 * yet, GetAllowanceAsync falls back to the client's open plan.
 */
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Read-only dashboard views over the credit ledger. NEVER provisions an allowance row — a
/// dashboard load must not mutate billing-adjacent state.
/// </summary>
public sealed class AccountingProcessingReadRepository : IAccountingProcessingReadRepository
{
    private readonly IUnitOfWork _uow;

    public AccountingProcessingReadRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<AccountingProcessingPoolReadModel> GetPoolAsync(string accountingTenantId, CancellationToken ct)
    {
        // The firm id comes from a one-row derived table and both sources are left-joined to it,
        // so even a firm with no pool and no grants gets a row, with zeros from coalesce. Only
        // running, non-pooled grants count. Each grant's remainder is its credits minus its
        // recorded consumptions, floored at zero. Example: pool 20, grant A with 100 credits and
        // 30 used, grant B with 50 credits and 60 used. That gives 70 + 0 expiring and 90 in
        // total, and the next expiry is A's end because B has nothing left.
        const string sql = """
            select coalesce(p.remaining_ingestion_credits, 0) + coalesce(gr.remaining, 0) RemainingIngestionCredits,
                   coalesce(p.remaining_reprocess_credits, 0) RemainingReprocessCredits,
                   coalesce(gr.remaining, 0) ExpiringIngestionCredits,
                   gr.next_expiry NextExpiryUtc
            from (select @AccountingTenantId as id) t
            left join accounting_processing_pools p on p.accounting_tenant_id = t.id
            left join lateral (
                select sum(greatest(0, (g.ingestion_credits - coalesce((select sum(c.quantity) from accounting_processing_consumptions c where c.grant_id = g.id), 0))))::int remaining,
                       min(g.period_end_utc) filter (where (g.ingestion_credits - coalesce((select sum(c.quantity) from accounting_processing_consumptions c where c.grant_id = g.id), 0)) > 0) next_expiry
                from accounting_subscription_grants g
                where g.accounting_tenant_id = t.id and g.ingestion_pooled = false and g.period_start_utc <= now() and g.period_end_utc > now()) gr on true;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<PoolRow>(new CommandDefinition(
            sql,
            new { AccountingTenantId = accountingTenantId },
            _uow.Transaction,
            cancellationToken: ct));
        // The expiry timestamp is marked as UTC so callers do not read it as local time.
        return row is null
            ? new AccountingProcessingPoolReadModel(0, 0)
            : new AccountingProcessingPoolReadModel(
                row.RemainingIngestionCredits,
                row.RemainingReprocessCredits)
            {
                ExpiringIngestionCredits = row.ExpiringIngestionCredits,
                NextExpiryUtc = row.NextExpiryUtc is { } nextUtc
                    ? DateTime.SpecifyKind(nextUtc, DateTimeKind.Utc)
                    : null
            };
    }

    /// <summary>
    /// Every relationship's monthly usage for one firm in one month, in one query.
    /// </summary>
    public async Task<IReadOnlyList<AccountingRelationshipAllowanceUsage>> ListAllowanceUsageForFirmAsync(
        string accountingTenantId,
        string yearMonth,
        CancellationToken ct)
    {
        // A blank firm id is refused before any query runs.
        if (string.IsNullOrWhiteSpace(accountingTenantId))
        {
            throw new ArgumentException("A firm is required.", nameof(accountingTenantId));
        }

        // Only relationships that already have a stored allowance row for the month appear. Unlike
        // GetAllowanceAsync, this query has no plan fallback and no relationship status check.
        const string sql = """
            select a.accounting_relationship_id AccountingRelationshipId, a.ingestion_credit_limit IngestionCreditLimit, a.consumed_ingestion_credits ConsumedIngestionCredits
            from accounting_client_processing_allowances a
            join accounting_relationships r on r.id = a.accounting_relationship_id
            where r.accounting_tenant_id = @AccountingTenantId and a.year_month = @YearMonth;
            """;
        return (await _uow.Connection.QueryAsync<AccountingRelationshipAllowanceUsage>(new CommandDefinition(
            sql,
            new { AccountingTenantId = accountingTenantId, YearMonth = yearMonth },
            _uow.Transaction,
            cancellationToken: ct))).ToList();
    }

    public Task<AccountingClientAllowanceReadModel?> GetAllowanceAsync(
        string accountingRelationshipId,
        string yearMonth,
        CancellationToken ct)
    {
        // The stored row for the month wins. Without one, the second branch reports the open
        // plan's monthly allowance with zero consumed, but only for an active relationship.
        // Nothing is inserted, so the read stays read-only. With neither source, no row comes back
        // and the result is null.
        const string sql = """
            select ingestion_credit_limit IngestionCreditLimit, consumed_ingestion_credits ConsumedIngestionCredits
            from accounting_client_processing_allowances
            where accounting_relationship_id = @AccountingRelationshipId and year_month = @YearMonth
            union all
            select p.monthly_ingestion_allowance, 0
            from accounting_client_plan_assignments p
            join accounting_relationships r on r.id = p.accounting_relationship_id
            where p.accounting_relationship_id = @AccountingRelationshipId and p.ended_utc is null and r.status = 'active'
              and not exists (select 1 from accounting_client_processing_allowances a
                              where a.accounting_relationship_id = @AccountingRelationshipId and a.year_month = @YearMonth)
            limit 1;
            """;
        return _uow.Connection.QuerySingleOrDefaultAsync<AccountingClientAllowanceReadModel>(new CommandDefinition(
            sql,
            new
            {
                AccountingRelationshipId = accountingRelationshipId,
                YearMonth = yearMonth
            },
            _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases of the pool query.
    /// </summary>
    private sealed class PoolRow
    {
        public int RemainingIngestionCredits { get; set; }
        public int RemainingReprocessCredits { get; set; }
        public int ExpiringIngestionCredits { get; set; }
        public DateTime? NextExpiryUtc { get; set; }
    }
}
