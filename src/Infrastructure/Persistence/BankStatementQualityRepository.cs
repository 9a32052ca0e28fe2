/*
 * Computes a one-row quality snapshot of imported bank statement data for one tenant, or for all
 * tenants when tenantId is null. A single SQL statement builds three sets (eligible lines,
 * transactions posted from lines, and those transactions with an entry on an unmapped account) and
 * reads counts and confidence statistics from them. It runs on the unit of work's connection
 * inside its current transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using System.Data;

namespace PririVel.Infrastructure.Persistence;

public sealed class BankStatementQualityRepository : IBankStatementQualityRepository
{
    private readonly IUnitOfWork _uow;
    public BankStatementQualityRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// The window includes fromUtc and excludes toUtc, so back-to-back windows never count a row
    /// twice. Lines and transactions are each filtered by their own created_utc.
    /// </summary>
    public async Task<BankStatementQualitySnapshotRow> GetSnapshotAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct)
    {
        // Lines flagged excluded_from_analytics or marked as a skipped, confirmed or inactive
        // duplicate are dropped; a null flag or status counts as included. A transaction with no
        // matching line is kept, but one whose only matches are dropped lines is not. source_id is
        // compared without case or hyphens, and DISTINCT collapses repeats from multiple matches.
        // The confidence statistics fall back to 0 when no transaction has a confidence value.
        const string sql = """
WITH scoped_lines AS (
    SELECT
        l.id,
        l.tenant_id,
        l.status,
        l.classification_source
    FROM bank_statement_lines l
    WHERE (@TenantId IS NULL OR l.tenant_id = @TenantId)
      AND l.created_utc >= @FromUtc
      AND l.created_utc < @ToUtc
      AND COALESCE(l.excluded_from_analytics, false) = false
      AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
),
scoped_transactions AS (
    SELECT DISTINCT
        t.id,
        t.tenant_id,
        t.nature,
        t.classification_confidence
    FROM financial_transactions t
    LEFT JOIN bank_statement_lines l
        ON t.source_type = 'bank_statement_line'
       AND (
            REPLACE(lower(COALESCE(t.source_id, '')), '-', '') = REPLACE(lower(l.id::text), '-', '')
         OR l.financial_transaction_id = t.id
       )
    WHERE t.source_type = 'bank_statement_line'
      AND (@TenantId IS NULL OR t.tenant_id = @TenantId)
      AND t.created_utc >= @FromUtc
      AND t.created_utc < @ToUtc
      AND (l.id IS NULL OR (
            COALESCE(l.excluded_from_analytics, false) = false
        AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
      ))
),
unmapped_transactions AS (
    SELECT DISTINCT e.financial_transaction_id
    FROM financial_entries e
    INNER JOIN financial_accounts a
        ON a.id = e.financial_account_id
       AND a.tenant_id = e.tenant_id
    INNER JOIN scoped_transactions t
        ON t.id = e.financial_transaction_id
       AND t.tenant_id = e.tenant_id
    WHERE a.account_type = 'unmapped'
)
SELECT
    (SELECT COUNT(*) FROM scoped_lines WHERE status = 'processed') AS ProcessedLines,
    (SELECT COUNT(*) FROM scoped_transactions) AS PostedTransactions,
    (SELECT COUNT(*) FROM scoped_transactions WHERE nature = 'unknown') AS UnknownClassifications,
    (SELECT COUNT(*) FROM unmapped_transactions) AS UnmappedTransactions,
    (SELECT COUNT(*) FROM scoped_lines WHERE classification_source = 'manual') AS ManualOverrides,
    COALESCE((SELECT AVG(classification_confidence)::double precision FROM scoped_transactions WHERE classification_confidence IS NOT NULL), 0) AS AvgConfidence,
    COALESCE((SELECT MIN(classification_confidence)::double precision FROM scoped_transactions WHERE classification_confidence IS NOT NULL), 0) AS MinConfidence,
    COALESCE((SELECT MAX(classification_confidence)::double precision FROM scoped_transactions WHERE classification_confidence IS NOT NULL), 0) AS MaxConfidence;
""";

        var cmd = new CommandDefinition(sql,
            new { TenantId = tenantId, FromUtc = fromUtc, ToUtc = toUtc },
            transaction: _uow.Transaction,
            commandType: CommandType.Text,
            cancellationToken: ct);

        // The outer SELECT has no FROM, so it always yields exactly one row, which Dapper maps
        // onto the row type by column alias.
        return await _uow.Connection.QuerySingleAsync<BankStatementQualitySnapshotRow>(cmd);
    }
}
