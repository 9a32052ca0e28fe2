/*
 * Operator-side writes to the firm credit pool and to per-client monthly ingestion allowances.
 * Each write is a single upsert on the unit of work's connection and transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingProcessingAdministrationRepository : IAccountingProcessingAdministrationRepository
{
    private readonly IUnitOfWork _uow;

    public AccountingProcessingAdministrationRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task CreditPoolAsync(
        string accountingTenantId,
        int ingestionCredits,
        int reprocessCredits,
        CancellationToken ct)
    {
        // The first credit for a firm creates its pool row with the given amounts. Later credits
        // add to the current balances, so 10 remaining plus a credit of 5 leaves 15.
        const string sql = """
            insert into accounting_processing_pools (accounting_tenant_id, remaining_ingestion_credits, remaining_reprocess_credits)
            values (@AccountingTenantId, @IngestionCredits, @ReprocessCredits)
            on conflict (accounting_tenant_id) do update set
                remaining_ingestion_credits = accounting_processing_pools.remaining_ingestion_credits + @IngestionCredits,
                remaining_reprocess_credits = accounting_processing_pools.remaining_reprocess_credits + @ReprocessCredits,
                updated_utc = now();
            """;
        return _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            AccountingTenantId = accountingTenantId,
            IngestionCredits = ingestionCredits,
            ReprocessCredits = reprocessCredits
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Operator override of a month's allowance for one client. The limit may not drop below what
    /// the firm already consumed — no retroactive debt. Returns false for an unknown or non-active
    /// relationship of this firm.
    /// </summary>
    public async Task<bool> SetMonthlyIngestionAllowanceAsync(
        string accountingRelationshipId,
        string accountingTenantId,
        string yearMonth,
        int ingestionCreditLimit,
        CancellationToken ct)
    {
        // The insert proposes a row only when the relationship exists, belongs to this firm and is
        // active; otherwise nothing conflicts and no id is returned. For a month that already has
        // a row, the update runs only if the consumed credits fit the new limit. With 8 consumed,
        // a limit of 8 is stored but a limit of 5 is refused, and that refusal also returns no id.
        const string sql = """
            insert into accounting_client_processing_allowances (accounting_relationship_id, year_month, ingestion_credit_limit)
            select r.id, @YearMonth, @IngestionCreditLimit
            from accounting_relationships r
            where r.id = @AccountingRelationshipId
              and r.accounting_tenant_id = @AccountingTenantId
              and r.status = 'active'
            on conflict (accounting_relationship_id, year_month) do update set
                ingestion_credit_limit = excluded.ingestion_credit_limit,
                updated_utc = now()
            where accounting_client_processing_allowances.consumed_ingestion_credits <= excluded.ingestion_credit_limit
            returning id;
            """;
        var id = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(sql, new
        {
            AccountingRelationshipId = accountingRelationshipId,
            AccountingTenantId = accountingTenantId,
            YearMonth = yearMonth,
            IngestionCreditLimit = ingestionCreditLimit
        }, _uow.Transaction, cancellationToken: ct));
        // False covers both an unknown or inactive relationship and a limit below what was already
        // consumed.
        return id is not null;
    }
}
