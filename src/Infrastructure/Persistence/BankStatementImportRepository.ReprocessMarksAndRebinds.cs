/*
 * Reads and updates bank statement lines and imports in PostgreSQL with Dapper, always through the
 * shared unit of work's connection and transaction, so these calls join whatever transaction the
 * caller has open. Reads page through an import's lines with optional status filters and map each
 * row to a domain line. The reprocess markers move a single line through pending, processing, and
 * then completed or failed; none of them checks the current status before writing. Every statement
 * is filtered by tenant id, and the write methods return the number of affected rows, so a result
 * of 0 means nothing matched.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    public async Task<IReadOnlyList<BankStatementLine>> ListLinesByImportAsync(string tenantId, Guid importId, int page, int pageSize, BankStatementLineStatus? status, BankStatementLineReviewStatus? reviewStatus, CancellationToken ct = default)
    {
        // A page below 1 is treated as page 1, and the page size is forced into 10..500, so 0
        // becomes 10 and 1000 becomes 500. For example, page 3 with size 50 gives offset 100,
        // which returns the 101st to 150th lines by line number.
        var normalizedPage = Math.Max(1, page);
        var normalizedPageSize = Math.Clamp(pageSize, 10, 500);
        var offset = (normalizedPage - 1) * normalizedPageSize;
        // The COALESCE defaults turn null duplicate, exclusion and reprocess columns into
        // 'unique', false, 'idle' and 0, so rows written before those columns were filled still
        // map cleanly. "@X IS NULL OR" makes each filter optional, and ordering by line_no keeps
        // the paging stable.
        const string sql = """
SELECT
    id AS Id,
    import_id AS ImportId,
    financial_transaction_id AS FinancialTransactionId,
    financial_account_external_ref AS FinancialAccountExternalRef,
    tenant_id AS TenantId,
    line_no AS LineNo,
    source_line_no AS SourceLineNo,
    movement_key AS MovementKey,
    description AS Description,
    origin AS Origin,
    mov_type AS MovType,
    mov_date::timestamp AS MovDate,
    amount_date::timestamp AS AmountDate,
    amount AS Amount,
    account_balance AS AccountBalance,
    currency AS Currency,
    raw_json AS RawJson,
    status AS StatusRaw,
    review_status AS ReviewStatusRaw,
    COALESCE(duplicate_status, 'unique') AS DuplicateStatusRaw,
    duplicate_of_line_id AS DuplicateOfLineId,
    duplicate_score AS DuplicateScore,
    duplicate_reason AS DuplicateReason,
    strong_movement_key AS StrongMovementKey,
    fallback_movement_key AS FallbackMovementKey,
    weak_similarity_key AS WeakSimilarityKey,
    COALESCE(excluded_from_analytics, false) AS ExcludedFromAnalytics,
    excluded_reason AS ExcludedReason,
    excluded_utc AS ExcludedUtc,
    excluded_by_user_id AS ExcludedByUserId,
    ai_tags_json AS AiTagsJson,
    ai_category AS AiCategory,
    ai_nature AS AiNature,
    ai_confidence AS AiConfidence,
    classification_source AS ClassificationSource,
    classification_version AS ClassificationVersion,
    error_message AS ErrorMessage,
    COALESCE(reprocess_status, 'idle') AS ReprocessStatusRaw,
    reprocess_phase AS ReprocessPhase,
    reprocess_message AS ReprocessMessage,
    reprocess_requested_utc AS ReprocessRequestedUtc,
    reprocess_started_utc AS ReprocessStartedUtc,
    reprocess_completed_utc AS ReprocessCompletedUtc,
    reprocess_requested_by_user_id AS ReprocessRequestedByUserId,
    COALESCE(reprocess_attempt_count, 0) AS ReprocessAttemptCount,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_lines
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND (@Status IS NULL OR status = @Status)
  AND (@ReviewStatus IS NULL OR review_status = @ReviewStatus)
ORDER BY line_no ASC
OFFSET @Offset
LIMIT @PageSize;
""";
        // Statuses are sent as their enum member names via ToString, so a filter matches only when
        // the stored text equals that name exactly. A null status becomes a SQL NULL and disables
        // that filter.
        var rows = await _uow.Connection.QueryAsync<BankStatementLineRow>(new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId, Status = status?.ToString(), ReviewStatus = reviewStatus?.ToString(), Offset = offset, PageSize = normalizedPageSize }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Starts a new attempt by clearing the message and the start and completion times, stamping
    /// the request time, and adding one to the attempt count, with null counted as 0. For example,
    /// a line with a null count ends at 1 after the first request and at 2 after the second.
    /// </summary>
    public async Task<int> MarkLineReprocessPendingAsync(string tenantId, Guid importId, Guid lineId, string? requestedByUserId, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    reprocess_status = 'pending',
    reprocess_phase = 'queued',
    reprocess_message = NULL,
    reprocess_requested_utc = now(),
    reprocess_started_utc = NULL,
    reprocess_completed_utc = NULL,
    reprocess_requested_by_user_id = @RequestedByUserId,
    reprocess_attempt_count = COALESCE(reprocess_attempt_count, 0) + 1,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            RequestedByUserId = requestedByUserId
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Overwrites the phase and message on each call, so a null message clears whatever message the
    /// previous phase left. The request and completion timestamps are left as they are.
    /// </summary>
    public async Task<int> MarkLineReprocessProcessingAsync(string tenantId, Guid importId, Guid lineId, string phase, string? message = null, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    reprocess_status = 'processing',
    reprocess_phase = @Phase,
    reprocess_message = @Message,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            Phase = phase,
            Message = message
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The default phase applies only when the argument is omitted; passing null explicitly stores
    /// a NULL phase. The completion time is stamped from the database clock.
    /// </summary>
    public async Task<int> MarkLineReprocessCompletedAsync(string tenantId, Guid importId, Guid lineId, string? phase = "completed", string? message = null, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    reprocess_status = 'completed',
    reprocess_phase = @Phase,
    reprocess_message = @Message,
    reprocess_completed_utc = now(),
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            Phase = phase,
            Message = message
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Failure stamps reprocess_completed_utc just as success does, so that column marks the end of
    /// an attempt either way, and only reprocess_status tells the two apart.
    /// </summary>
    public async Task<int> MarkLineReprocessFailedAsync(string tenantId, Guid importId, Guid lineId, string? phase = "failed", string? message = null, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    reprocess_status = 'failed',
    reprocess_phase = @Phase,
    reprocess_message = @Message,
    reprocess_completed_utc = now(),
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            Phase = phase,
            Message = message
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The ledger_deleted_utc IS NULL guard means only the first call takes effect. A repeat call
    /// returns 0 and keeps the original time, user and reason. The deletion time comes from the
    /// caller, while updated_utc comes from the database clock.
    /// </summary>
    public async Task<int> MarkLedgerDeletedAsync(string tenantId, Guid importId, string? deletedByUserId, string? deletedReason, DateTimeOffset deletedUtc, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_imports
SET ledger_deleted_utc = @DeletedUtc,
    ledger_deleted_by_user_id = @DeletedByUserId,
    ledger_deleted_reason = @DeletedReason,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @ImportId
  AND ledger_deleted_utc IS NULL;
""";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId, DeletedUtc = deletedUtc, DeletedByUserId = deletedByUserId, DeletedReason = deletedReason }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Recomputes the import's counters and statement period from its current lines, so it is meant
    /// to run after lines change. For example, three lines with two 'processed' and one 'ignored'
    /// give total 3, processed 2, failed 0 and discarded 1. The period uses amount_date and falls
    /// back to mov_date, truncated to a date. An import with no lines gets zero counts and a NULL
    /// period, because MIN and MAX return NULL over an empty set.
    /// </summary>
    public async Task<int> RefreshImportSummaryAsync(string tenantId, Guid importId, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_imports i
SET
    total_lines = COALESCE(line_counts.total_lines, 0),
    processed_lines = COALESCE(line_counts.processed_lines, 0),
    failed_lines = COALESCE(line_counts.failed_lines, 0),
    discarded_lines = COALESCE(line_counts.discarded_lines, 0),
    statement_period_start_date = period_bounds.period_start_date,
    statement_period_end_date = period_bounds.period_end_date,
    updated_utc = now()
FROM LATERAL (
    SELECT
        COUNT(*) AS total_lines,
        COUNT(*) FILTER (WHERE l.status = 'processed') AS processed_lines,
        COUNT(*) FILTER (WHERE l.status = 'failed') AS failed_lines,
        COUNT(*) FILTER (WHERE l.status = 'ignored') AS discarded_lines
    FROM bank_statement_lines l
    WHERE l.tenant_id = @TenantId
      AND l.import_id = @ImportId
) line_counts
CROSS JOIN LATERAL (
    SELECT
        MIN(COALESCE(l.amount_date, l.mov_date))::date AS period_start_date,
        MAX(COALESCE(l.amount_date, l.mov_date))::date AS period_end_date
    FROM bank_statement_lines l
    WHERE l.tenant_id = @TenantId
      AND l.import_id = @ImportId
) period_bounds
WHERE i.tenant_id = @TenantId
  AND i.id = @ImportId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Moves the statement-movement financial entries of every line in the import that has a
    /// transaction to the given account. The &lt;&gt; filter skips entries already on that account,
    /// so the count is only the entries actually moved, and a second identical call returns 0.
    /// Lines without a transaction id, and entries of other kinds, are left untouched.
    /// </summary>
    public async Task<int> RebindStatementMovementEntriesAccountAsync(string tenantId, Guid importId, Guid financialAccountId, CancellationToken ct = default)
    {
        const string sql = """
UPDATE financial_entries e
SET financial_account_id = @FinancialAccountId
FROM bank_statement_lines l
WHERE e.tenant_id = @TenantId
  AND l.tenant_id = @TenantId
  AND l.import_id = @ImportId
  AND l.financial_transaction_id IS NOT NULL
  AND e.financial_transaction_id = l.financial_transaction_id
  AND e.entry_kind = 'statement_movement'
  AND e.financial_account_id <> @FinancialAccountId;
""";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId, FinancialAccountId = financialAccountId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// This is the single-line form of the rebind above. The line is matched by tenant and line id
    /// only, with no import id check, and the same entry-kind and already-bound rules apply.
    /// </summary>
    public async Task<int> RebindStatementMovementEntryAccountAsync(string tenantId, Guid lineId, Guid financialAccountId, CancellationToken ct = default)
    {
        const string sql = """
UPDATE financial_entries e
SET financial_account_id = @FinancialAccountId
FROM bank_statement_lines l
WHERE e.tenant_id = @TenantId
  AND l.tenant_id = @TenantId
  AND l.id = @LineId
  AND l.financial_transaction_id IS NOT NULL
  AND e.financial_transaction_id = l.financial_transaction_id
  AND e.entry_kind = 'statement_movement'
  AND e.financial_account_id <> @FinancialAccountId;
""";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { TenantId = tenantId, LineId = lineId, FinancialAccountId = financialAccountId }, _uow.Transaction, cancellationToken: ct));
    }
}
