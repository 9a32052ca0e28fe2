/*
 * Admits or refuses one ingestion for a client relationship by charging two budgets in one
 * transaction. The first budget is the client's monthly allowance row; the second is the firm's
 * credits, taken from a running subscription grant or else from the firm pool.
 * EnsureFreeDefaultAllowanceAsync seeds the free allowance row. TryConsumeIngestionAsync seeds a
 * paid plan's row itself, checks the allowance, picks the funding source and records a consumption
 * row. Those consumption rows are what grant balances are computed from, and they are what turns a
 * retried reference into a no-op.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Infrastructure.Locking;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Provisions and debits the firm ingestion pool. Debits are idempotent per
/// (relationship, kind, referenceId) and run under a per-firm advisory transaction lock so two
/// concurrent uploads cannot overdraw the pool. Free-default allowance is seeded lazily, and ONLY
/// for relationships without a paid plan — creating one must never make a paid client suddenly
/// admit its tax years onto the free cap.
/// </summary>
public sealed class AccountingProcessingRepository : IAccountingProcessingRepository
{
    private readonly IUnitOfWork _uow;

    public AccountingProcessingRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task EnsureFreeDefaultAllowanceAsync(
        string relationshipId,
        string accountingTenantId,
        string yearMonth,
        int ingestionCreditLimit,
        CancellationToken ct)
    {
        // Nothing is inserted for a relationship of another firm, an inactive one, or one with an
        // open plan assignment. An existing row for the month is left as it is, so repeated calls
        // neither reset consumed credits nor change the limit.
        const string sql = """
            insert into accounting_client_processing_allowances (accounting_relationship_id, year_month, ingestion_credit_limit)
            select r.id, @YearMonth, @IngestionCreditLimit
            from accounting_relationships r
            where r.id = @RelationshipId
              and r.accounting_tenant_id = @AccountingTenantId
              and r.status = 'active'
              and not exists (
                  select 1 from accounting_client_plan_assignments p
                  where p.accounting_relationship_id = r.id and p.ended_utc is null)
            on conflict (accounting_relationship_id, year_month) do nothing;
            """;
        return _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            RelationshipId = relationshipId,
            AccountingTenantId = accountingTenantId,
            YearMonth = yearMonth,
            IngestionCreditLimit = ingestionCreditLimit
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns true when the ingestion is admitted. The consumption row is recorded in the same
    /// transaction as the debit.
    /// </summary>
    public async Task<bool> TryConsumeIngestionAsync(
        string relationshipId,
        string accountingTenantId,
        string yearMonth,
        int quantity,
        string referenceId,
        CancellationToken ct)
    {
        // Serialize every ingestion debit for this firm, retries included: the existing-consumption
        // lookup and both UPDATEs are one load-then-update contract and must not interleave across
        // two concurrent uploads.
        await PgAdvisoryLock.AcquireXactAsync(
            _uow.Connection,
            PgAdvisoryLock.StableKey64($"accounting-ingestion-consume:{accountingTenantId}"),
            _uow.Transaction,
            ct);
        // A reference already recorded for this relationship and firm means the ingestion was
        // admitted before.
        const string existingSql = """
            select quantity from accounting_processing_consumptions
            where accounting_relationship_id = @RelationshipId and accounting_tenant_id = @AccountingTenantId
              and kind = 'ingestion' and reference_id = @ReferenceId;
            """;
        var existing = await _uow.Connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(existingSql, new
        {
            RelationshipId = relationshipId,
            AccountingTenantId = accountingTenantId,
            ReferenceId = referenceId
        }, _uow.Transaction, cancellationToken: ct));
        if (existing is not null)
        {
            // Reusing a reference with a different quantity is an error rather than a second
            // debit.
            if (existing != quantity)
            {
                throw new InvalidOperationException(
                    "The consumption reference was already used with a different quantity.");
            }

            // Returning true without charging again makes retries idempotent.
            return true;
        }

        // A paid client gets its month's row from the open plan's monthly allowance. If there is
        // no open plan, or a row already exists, the table is left unchanged.
        const string seedSql = """
            insert into accounting_client_processing_allowances (accounting_relationship_id, year_month, ingestion_credit_limit)
            select p.accounting_relationship_id, @YearMonth, p.monthly_ingestion_allowance
            from accounting_client_plan_assignments p
            join accounting_relationships r on r.id = p.accounting_relationship_id
            where p.accounting_relationship_id = @RelationshipId
              and p.ended_utc is null
              and r.accounting_tenant_id = @AccountingTenantId
              and r.status = 'active'
            on conflict (accounting_relationship_id, year_month) do nothing;
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(seedSql, new
        {
            RelationshipId = relationshipId,
            AccountingTenantId = accountingTenantId,
            YearMonth = yearMonth
        }, _uow.Transaction, cancellationToken: ct));

        // The increment and the cap check happen in one statement. With limit 10, consumed 8 and
        // quantity 3, the total would be 11, so no row is updated and no id returns. A missing row
        // for the month, a relationship of another firm or an inactive relationship also returns
        // nothing.
        const string allowanceSql = """
            update accounting_client_processing_allowances a
            set consumed_ingestion_credits = a.consumed_ingestion_credits + @Quantity, updated_utc = now()
            from accounting_relationships r
            where a.accounting_relationship_id = r.id
              and a.accounting_relationship_id = @RelationshipId
              and a.year_month = @YearMonth
              and r.accounting_tenant_id = @AccountingTenantId
              and r.status = 'active'
              and a.consumed_ingestion_credits + @Quantity <= a.ingestion_credit_limit
            returning a.id;
            """;
        var allowance = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(allowanceSql, new
        {
            RelationshipId = relationshipId,
            AccountingTenantId = accountingTenantId,
            YearMonth = yearMonth,
            Quantity = quantity
        }, _uow.Transaction, cancellationToken: ct));
        if (allowance is null)
        {
            // The client's monthly cap refuses the ingestion before any firm credits are touched.
            return false;
        }

        // FIFO across active non-pooled grants; a grant-less firm falls back to the plan pool, so a
        // firm that predates grant provisioning keeps admitting work.
        const string grantSql = """
            select g.id
            from accounting_subscription_grants g
            where g.accounting_tenant_id = @AccountingTenantId
              and g.ingestion_pooled = false and g.period_start_utc <= now() and g.period_end_utc > now()
              and (g.ingestion_credits - coalesce((select sum(c.quantity) from accounting_processing_consumptions c where c.grant_id = g.id), 0)) >= @Quantity
            order by g.period_end_utc, g.granted_utc, g.id
            limit 1;
            """;
        // A grant must cover the whole quantity on its own, so a debit is never split. If grant A
        // ends first but holds 2 and grant B holds 10, a quantity of 3 goes to B. Ties on end time
        // go to the earlier-granted grant, then to the lower id.
        Guid? grantId = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(grantSql, new
        {
            AccountingTenantId = accountingTenantId,
            Quantity = quantity
        }, _uow.Transaction, cancellationToken: ct));
        if (grantId is null)
        {
            // Without a fitting grant the firm pool pays. The balance check refuses a debit larger
            // than what remains, and a firm with no pool row is refused as well.
            const string poolSql = """
                update accounting_processing_pools set remaining_ingestion_credits = remaining_ingestion_credits - @Quantity, updated_utc = now()
                where accounting_tenant_id = @AccountingTenantId and remaining_ingestion_credits >= @Quantity
                returning accounting_tenant_id;
                """;
            var pool = await _uow.Connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(poolSql, new
            {
                AccountingTenantId = accountingTenantId,
                Quantity = quantity
            }, _uow.Transaction, cancellationToken: ct));
            if (pool is null)
            {
                return false;
            }
        }

        // The consumption row stores the grant id, or null when the pool paid. Later
        // grant-remainder sums and the reference lookup above both read these rows.
        const string consumptionSql = """
            insert into accounting_processing_consumptions (id, accounting_relationship_id, accounting_tenant_id, year_month, kind, quantity, reference_id, grant_id)
            values (@Id, @RelationshipId, @AccountingTenantId, @YearMonth, 'ingestion', @Quantity, @ReferenceId, @GrantId);
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(consumptionSql, new
        {
            Id = Guid.NewGuid(),
            RelationshipId = relationshipId,
            AccountingTenantId = accountingTenantId,
            YearMonth = yearMonth,
            Quantity = quantity,
            ReferenceId = referenceId,
            GrantId = grantId
        }, _uow.Transaction, cancellationToken: ct));
        return true;
    }
}
