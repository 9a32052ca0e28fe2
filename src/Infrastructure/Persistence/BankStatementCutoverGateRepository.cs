/*
 * Builds one row of counts and totals that compares bank statement lines with the ledger
 * transactions created from them over a UTC creation window. One SQL query filters each side by
 * its own created_utc and returns processed line counts, posting gaps, classification and mapping
 * gaps, and revenue and expense totals from both the legacy lines and the ledger entries. The
 * query runs on the unit of work's connection and transaction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence
{
    public sealed class BankStatementCutoverGateRepository : IBankStatementCutoverGateRepository
    {
        /// <summary>
        /// Supplies the connection and transaction; this class never opens, commits or disposes
        /// them.
        /// </summary>
        private readonly IUnitOfWork _uow;

        public BankStatementCutoverGateRepository(IUnitOfWork uow)
        {
            _uow = uow;
        }

        /// <summary>
        /// The window is half-open: fromUtc is inclusive and toUtc is exclusive. A line created
        /// before fromUtc whose transaction falls inside the window counts only on the ledger side.
        /// </summary>
        public async Task<BankStatementCutoverGateSnapshotRow> GetGlobalSnapshotAsync(
            DateTimeOffset fromUtc,
            DateTimeOffset toUtc,
            CancellationToken ct)
        {
            // tx_amount takes the largest absolute entry per transaction, so entries of +150.00
            // and -150.00 give 150.00. Legacy totals are split by mov_type, with the sign deciding
            // when mov_type is neither credito nor debito, so a zero amount there counts as
            // revenue. Empty windows yield 0 through COALESCE.
            const string sql = @"WITH scoped_lines AS (
    SELECT
        l.id,
        l.amount,
        l.financial_transaction_id,
        lower(coalesce(l.mov_type, '')) AS mov_type
    FROM bank_statement_lines l
    WHERE l.created_utc >= @FromUtc
      AND l.created_utc < @ToUtc
      AND l.status = 'processed'
),
postable_lines AS (
    SELECT
        l.id,
        l.financial_transaction_id
    FROM scoped_lines l
    WHERE l.amount IS NOT NULL
      AND l.amount <> 0
),
scoped_transactions AS (
    SELECT
        t.id,
        t.nature,
        t.direction,
        t.classification_confidence
    FROM financial_transactions t
    WHERE t.source_type = 'bank_statement_line'
      AND t.created_utc >= @FromUtc
      AND t.created_utc < @ToUtc
),
tx_amount AS (
    SELECT
        e.financial_transaction_id,
        MAX(ABS(e.amount))::numeric(18,2) AS amount
    FROM financial_entries e
    JOIN scoped_transactions t ON t.id = e.financial_transaction_id
    GROUP BY e.financial_transaction_id
),
unmapped_transactions AS (
    SELECT DISTINCT e.financial_transaction_id
    FROM financial_entries e
    JOIN financial_accounts a
      ON a.id = e.financial_account_id
     AND a.tenant_id = e.tenant_id
    JOIN scoped_transactions t
      ON t.id = e.financial_transaction_id
    WHERE a.account_type = 'unmapped'
)
SELECT
    (SELECT COUNT(*) FROM scoped_lines) AS ProcessedLines,
    (SELECT COUNT(*) FROM postable_lines) AS PostableLines,
    (SELECT COUNT(*) FROM postable_lines WHERE financial_transaction_id IS NULL) AS UnpostedPostableLines,
    (SELECT COUNT(*) FROM scoped_transactions) AS PostedTransactions,
    (SELECT COUNT(*) FROM scoped_transactions WHERE nature = 'unknown') AS UnknownClassifications,
    (SELECT COUNT(*) FROM unmapped_transactions) AS UnmappedTransactions,
    COALESCE((SELECT AVG(classification_confidence) FROM scoped_transactions), 0)::numeric(10,6) AS AvgConfidence,
    COALESCE((
        SELECT SUM(ABS(COALESCE(amount, 0)))
        FROM scoped_lines
        WHERE mov_type = 'credito' OR (mov_type NOT IN ('credito', 'debito') AND COALESCE(amount, 0) >= 0)
    ), 0)::numeric(18,2) AS LegacyRevenueAbs,
    COALESCE((
        SELECT SUM(ABS(COALESCE(amount, 0)))
        FROM scoped_lines
        WHERE mov_type = 'debito' OR (mov_type NOT IN ('credito', 'debito') AND COALESCE(amount, 0) < 0)
    ), 0)::numeric(18,2) AS LegacyExpenseAbs,
    COALESCE((
        SELECT SUM(a.amount)
        FROM scoped_transactions t
        JOIN tx_amount a ON a.financial_transaction_id = t.id
        WHERE t.direction = 'inflow'
    ), 0)::numeric(18,2) AS LedgerRevenueAbs,
    COALESCE((
        SELECT SUM(a.amount)
        FROM scoped_transactions t
        JOIN tx_amount a ON a.financial_transaction_id = t.id
        WHERE t.direction = 'outflow'
    ), 0)::numeric(18,2) AS LedgerExpenseAbs;";

            // Buffered reads the whole result before returning, and ct allows the query to be
            // cancelled.
            var cmd = new CommandDefinition(
                sql,
                new
                {
                    FromUtc = fromUtc,
                    ToUtc = toUtc
                },
                transaction: _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct);

            // An aggregate SELECT without GROUP BY returns exactly one row, as QuerySingleAsync
            // requires. The column aliases match the row type's property names so each value maps
            // to its property.
            return await _uow.Connection.QuerySingleAsync<BankStatementCutoverGateSnapshotRow>(cmd);
        }
    }
}
