/*
 * Produces a tenant's monthly bank movement totals with one aggregate SQL query on the unit of
 * work's connection and transaction. Each transaction is reduced to a single amount before the
 * inflow and outflow sums are taken.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Read-only KPI consolidator for bank movements.
/// Consumes persisted facts (financial_transactions, financial_entries,
/// bank_statement_lines) and applies business exclusions:
///   - entry_kind = 'statement_movement'  (movements are primary, counter-entries excluded)
///   - duplicate_status not a strong, confirmed or inactive duplicate (NULL counts as unique)
///   - excluded_from_analytics = false
/// </summary>
public sealed class BankMovementLedgerSummaryRepository(IUnitOfWork uow) : IBankMovementLedgerSummaryRepository
{
    /// <summary>
    /// month is compared with EXTRACT(MONTH), so it is 1 to 12. A null financialAccountId sums
    /// every account.
    /// </summary>
    public Task<BankMovementPeriodSummary> GetPeriodSummaryAsync(
        string tenantId, int year, int month,
        Guid? financialAccountId,
        CancellationToken ct)
    {
        // Each transaction is grouped by id and takes MAX(ABS(amount)), so extra join rows from
        // several entries or statement lines count it once: entries -50.00 and 50.00 give 50.00.
        // Entries without entry_kind are classified by their description text. A transaction with
        // no matching statement line passes the duplicate and analytics filters. With no rows the
        // COALESCEs return zeros. With an inflow of 100 and an outflow of 30, Balance is 70.
        // DeductibleVatAbs and ReconciledItemsCount are always 0.
        const string sql = """
            WITH period_tx AS (
                SELECT
                    t.direction,
                    MAX(ABS(e.amount))::numeric(18,2) AS amount
                FROM financial_transactions t
                JOIN financial_entries e ON e.financial_transaction_id = t.id
                LEFT JOIN bank_statement_lines l
                    ON t.source_type = 'bank_statement_line'
                   AND (
                        REPLACE(lower(COALESCE(t.source_id, '')), '-', '') = REPLACE(lower(l.id::text), '-', '')
                     OR l.financial_transaction_id = t.id
                   )
                WHERE t.tenant_id = @TenantId
                  AND COALESCE(
                        e.entry_kind,
                        CASE
                            WHEN lower(trim(COALESCE(e.description, ''))) = 'statement movement'
                                THEN 'statement_movement'
                            WHEN lower(trim(COALESCE(e.description, ''))) = 'statement counter-entry'
                                THEN 'statement_counter_entry'
                            ELSE 'other'
                        END
                      ) = 'statement_movement'
                  AND (l.id IS NULL OR (
                        COALESCE(l.excluded_from_analytics, false) = false
                    AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
                  ))
                  AND (@FinancialAccountId IS NULL OR e.financial_account_id = @FinancialAccountId)
                  AND EXTRACT(YEAR  FROM t.occurred_at_utc) = @Year
                  AND EXTRACT(MONTH FROM t.occurred_at_utc) = @Month
                GROUP BY t.id, t.direction
            )
            SELECT
                COALESCE(SUM(CASE WHEN direction = 'inflow'  THEN amount ELSE 0 END), 0)::numeric(18,2) AS RevenueAbs,
                COALESCE(SUM(CASE WHEN direction = 'outflow' THEN amount ELSE 0 END), 0)::numeric(18,2) AS ExpenseAbs,
                COALESCE(SUM(CASE WHEN direction = 'inflow'  THEN amount
                                  WHEN direction = 'outflow' THEN -amount
                                  ELSE 0 END), 0)::numeric(18,2)                                        AS Balance,
                0::numeric(18,2) AS DeductibleVatAbs,
                0::int           AS ReconciledItemsCount
            FROM period_tx;
            """;

        // An aggregate with no GROUP BY always returns one row, so QuerySingleAsync is safe. The
        // task is returned directly without an await.
        return uow.Connection.QuerySingleAsync<BankMovementPeriodSummary>(
            new CommandDefinition(sql,
                new { TenantId = tenantId, Year = year, Month = month, FinancialAccountId = financialAccountId },
                transaction: uow.Transaction,
                cancellationToken: ct));
    }
}
