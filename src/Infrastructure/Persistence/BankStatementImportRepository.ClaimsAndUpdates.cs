/*
 * Runs the Dapper SQL commands that claim and update bank statement imports and their lines, all
 * on the connection and transaction supplied by `_uow`, so each command joins whatever transaction
 * the caller has open. The two claim methods each use a single conditional `UPDATE ... RETURNING`:
 * the row is checked and taken in one statement, and a caller that loses the race gets null
 * instead of an error. The other methods overwrite chosen columns, scoped by tenant, import and
 * line id, and return the affected row count, or in one case the updated import. Returned rows are
 * turned into domain objects by `Map`.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Takes one import for posting by stamping `posting_started_utc` and the worker id. Because
    /// the `WHERE` clause requires `posting_started_utc IS NULL`, only the first of two concurrent
    /// callers gets the row back; the second gets null. Null also comes back when the import
    /// belongs to another tenant, is not `'completed'`, or has `ledger_deleted_utc` set. The
    /// attempt count treats a stored NULL as 0, so the first claim records 1.
    /// </summary>
    public async Task<BankStatementImport?> TryClaimForPostingAsync(string tenantId, Guid importId, string workerId,
        CancellationToken ct = default)
    {
        // Blank or whitespace ids and an empty Guid are rejected with `InvalidOperationException`
        // before any SQL is sent.
        if (string.IsNullOrWhiteSpace(tenantId)) throw new System.InvalidOperationException("TenantId is required.");
        if (importId == System.Guid.Empty) throw new System.InvalidOperationException("ImportId is required.");
        if (string.IsNullOrWhiteSpace(workerId)) throw new System.InvalidOperationException("WorkerId is required.");
        // This `RETURNING` list includes the `ledger_deleted_*` columns but not `raw_json`, so
        // `RawJson` on the returned row keeps its default value.
        const string sql = """
UPDATE bank_statement_imports
SET
    posting_started_utc = now(),
    posting_locked_by = @WorkerId,
    posting_attempt_count = COALESCE(posting_attempt_count, 0) + 1,
    updated_utc = now()
WHERE id = @ImportId
  AND tenant_id = @TenantId
  AND status = 'completed'
  AND ledger_deleted_utc IS NULL
  AND posting_started_utc IS NULL
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    currency AS Currency,
    statement_kind AS StatementKind,
    statement_confidence AS StatementConfidence,
    ai_model AS AiModel,
    prompt_version AS PromptVersion,
    account_external_ref_hint AS AccountExternalRefHint,
    status AS StatusRaw,
    total_lines AS TotalLines,
    processed_lines AS ProcessedLines,
    failed_lines AS FailedLines,
    discarded_lines AS DiscardedLines,
    error_message AS ErrorMessage,
    imported_utc AS ImportedUtc,
    completed_utc AS CompletedUtc,
    statement_period_start_date::timestamp AS StatementPeriodStartDate,
    statement_period_end_date::timestamp AS StatementPeriodEndDate,
    posting_started_utc AS PostingStartedUtc,
    posting_locked_by AS PostingLockedBy,
    posting_attempt_count AS PostingAttemptCount,
    ledger_deleted_utc AS LedgerDeletedUtc,
    ledger_deleted_by_user_id AS LedgerDeletedByUserId,
    ledger_deleted_reason AS LedgerDeletedReason,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
""";
        // The `WHERE` clause filters on the primary key, so at most one row returns; no matching
        // row yields null rather than an exception.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementImportRow>(
            new CommandDefinition(sql, new {ImportId = importId, TenantId = tenantId, WorkerId = workerId}, _uow.Transaction,
                cancellationToken: ct));
        return row is null ? null : Map(row);
    }
    /// <summary>
    /// Claims the oldest pending reprocess line across all tenants, since there is no tenant
    /// parameter, and moves it to `'processing'` / `'claiming'`. Returns null when nothing is
    /// pending. `reprocess_attempt_count` is read but not incremented here.
    /// </summary>
    public async Task<BankStatementLine?> TryClaimNextPendingReprocessAsync(CancellationToken ct = default)
    {
        // `FOR UPDATE SKIP LOCKED` with `LIMIT 1` lets parallel workers each lock a different
        // candidate instead of waiting on the same one. The row lock lasts until the surrounding
        // transaction ends. `NOT EXISTS` skips only lines whose tenant row exists with a
        // `closure_state` other than `'active'`; a line with no matching tenant row still
        // qualifies. Ordering falls back from requested time to updated time to created time, and
        // `id` breaks ties.
        const string sql = """
WITH candidate AS (
    SELECT id
    FROM bank_statement_lines
    WHERE reprocess_status = 'pending'
      AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = bank_statement_lines.tenant_id AND tact.closure_state <> 'active')
    ORDER BY COALESCE(reprocess_requested_utc, updated_utc, created_utc) ASC, id ASC
    FOR UPDATE SKIP LOCKED
    LIMIT 1
)
UPDATE bank_statement_lines l
SET
    reprocess_status = 'processing',
    reprocess_phase = 'claiming',
    reprocess_message = NULL,
    reprocess_started_utc = now(),
    updated_utc = now()
FROM candidate
WHERE l.id = candidate.id
RETURNING
    l.id AS Id,
    l.import_id AS ImportId,
    l.financial_transaction_id AS FinancialTransactionId,
    l.financial_account_external_ref AS FinancialAccountExternalRef,
    l.tenant_id AS TenantId,
    l.line_no AS LineNo,
    l.movement_key AS MovementKey,
    l.description AS Description,
    l.origin AS Origin,
    l.mov_type AS MovType,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.amount AS Amount,
    l.account_balance AS AccountBalance,
    l.currency AS Currency,
    l.raw_json AS RawJson,
    l.status AS StatusRaw,
    l.review_status AS ReviewStatusRaw,
    COALESCE(l.duplicate_status, 'unique') AS DuplicateStatusRaw,
    l.duplicate_of_line_id AS DuplicateOfLineId,
    l.duplicate_score AS DuplicateScore,
    l.duplicate_reason AS DuplicateReason,
    l.strong_movement_key AS StrongMovementKey,
    l.fallback_movement_key AS FallbackMovementKey,
    l.weak_similarity_key AS WeakSimilarityKey,
    COALESCE(l.excluded_from_analytics, false) AS ExcludedFromAnalytics,
    l.excluded_reason AS ExcludedReason,
    l.excluded_utc AS ExcludedUtc,
    l.excluded_by_user_id AS ExcludedByUserId,
    l.ai_tags_json AS AiTagsJson,
    l.ai_category AS AiCategory,
    l.ai_nature AS AiNature,
    l.ai_confidence AS AiConfidence,
    l.classification_source AS ClassificationSource,
    l.classification_version AS ClassificationVersion,
    l.error_message AS ErrorMessage,
    COALESCE(l.reprocess_status, 'idle') AS ReprocessStatusRaw,
    l.reprocess_phase AS ReprocessPhase,
    l.reprocess_message AS ReprocessMessage,
    l.reprocess_requested_utc AS ReprocessRequestedUtc,
    l.reprocess_started_utc AS ReprocessStartedUtc,
    l.reprocess_completed_utc AS ReprocessCompletedUtc,
    l.reprocess_requested_by_user_id AS ReprocessRequestedByUserId,
    COALESCE(l.reprocess_attempt_count, 0) AS ReprocessAttemptCount,
    l.created_utc AS CreatedUtc,
    l.updated_utc AS UpdatedUtc;
""";
        // No parameter object is needed because the query selects its own candidate.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(
            new CommandDefinition(sql, cancellationToken: ct, transaction: _uow.Transaction));
        return row is null ? null : Map(row);
    }
    /// <summary>
    /// Category, nature and confidence are always overwritten, so passing null clears them. Source
    /// and version are wrapped in `COALESCE`, so null keeps the stored value. For example, source
    /// null with stored `'ai'` leaves `'ai'`. Returns 0 when the line is not under the given tenant
    /// and import.
    /// </summary>
    public async Task<int> UpdateBackfillClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    ai_category = @Category,
    ai_nature = @Nature,
    ai_confidence = @Confidence,
    classification_source = COALESCE(@Source, classification_source),
    classification_version = COALESCE(@Version, classification_version),
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";
        return await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new {TenantId = tenantId, ImportId = importId, LineId = lineId, Category = category, Nature = nature, Confidence = confidence, Source = source, Version = version}, transaction: _uow.Transaction, cancellationToken: ct));
    }
    /// <summary>
    /// Overwrites the hint unconditionally, so null clears it. Returns 0 when the import id does
    /// not belong to the tenant.
    /// </summary>
    public async Task<int> UpdateImportAccountExternalRefHintAsync(string tenantId, Guid importId,
        string? accountExternalRefHint, CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_imports
SET
    account_external_ref_hint = @AccountExternalRefHint,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @ImportId;
""";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                AccountExternalRefHint = accountExternalRefHint
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }
    /// <summary>
    /// Writes final counters and status for an import and recomputes its statement period from its
    /// lines. `QuerySingleAsync` throws when no import matches the tenant and id, unlike the
    /// null-returning claim methods.
    /// </summary>
    public async Task<BankStatementImport> UpdateImportStatusAsync(
        string tenantId,
        Guid importId,
        BankStatementImportStatus status,
        int totalLines,
        int processedLines,
        int failedLines,
        string? errorMessage,
        DateTimeOffset? completedUtc,
        CancellationToken ct = default)
    {
        // `discarded_lines` is derived as total minus processed minus failed, floored at 0. For
        // example, 10, 6, 3 gives 1, while 5, 4, 3 gives 0 rather than -2. The `LATERAL` aggregate
        // takes each line's `amount_date`, falling back to `mov_date`, and stores the earliest and
        // latest as dates. If the import has no lines, the aggregate still yields one row of
        // NULLs, so the update proceeds and both period bounds become NULL.
        const string sql = """
UPDATE bank_statement_imports
SET
    status = @Status,
    total_lines = @TotalLines,
    processed_lines = @ProcessedLines,
    failed_lines = @FailedLines,
    discarded_lines = GREATEST(@TotalLines - @ProcessedLines - @FailedLines, 0),
    error_message = @ErrorMessage,
    completed_utc = @CompletedUtc,
    statement_period_start_date = period_bounds.period_start_date,
    statement_period_end_date = period_bounds.period_end_date,
    updated_utc = now()
FROM LATERAL (
    SELECT
        MIN(COALESCE(l.amount_date, l.mov_date))::date AS period_start_date,
        MAX(COALESCE(l.amount_date, l.mov_date))::date AS period_end_date
    FROM bank_statement_lines l
    WHERE l.tenant_id = @TenantId
      AND l.import_id = @ImportId
) period_bounds
WHERE tenant_id = @TenantId
  AND id = @ImportId
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    currency AS Currency,
    statement_kind AS StatementKind,
    statement_confidence AS StatementConfidence,
    ai_model AS AiModel,
    prompt_version AS PromptVersion,
    account_external_ref_hint AS AccountExternalRefHint,
    raw_json AS RawJson,
    status AS StatusRaw,
    total_lines AS TotalLines,
    processed_lines AS ProcessedLines,
    failed_lines AS FailedLines,
    discarded_lines AS DiscardedLines,
    error_message AS ErrorMessage,
    imported_utc AS ImportedUtc,
    completed_utc AS CompletedUtc,
    statement_period_start_date::timestamp AS StatementPeriodStartDate,
    statement_period_end_date::timestamp AS StatementPeriodEndDate,
    posting_started_utc AS PostingStartedUtc,
    posting_locked_by AS PostingLockedBy,
    posting_attempt_count AS PostingAttemptCount,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;
""";
        // The status is stored as the enum member's `ToString()` text.
        var row = await _uow.Connection.QuerySingleAsync<BankStatementImportRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                Status = status.ToString(),
                TotalLines = totalLines,
                ProcessedLines = processedLines,
                FailedLines = failedLines,
                ErrorMessage = errorMessage,
                CompletedUtc = completedUtc
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
        return Map(row);
    }
    /// <summary>
    /// Applies a manual correction to one line. Dates, amount, text fields, category and tags are
    /// overwritten even when null. Only the financial account reference keeps its stored value when
    /// null is passed. The line is also marked `'reviewed'` with source `'manual'` and version
    /// `'line-reprocess-v1'`; the `reprocess_*` columns are not changed. Returns the affected row
    /// count, 0 when the line is outside the given tenant and import.
    /// </summary>
    public async Task<int> UpdateLineForReprocessAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        DateTime? movDate,
        DateTime? amountDate,
        decimal? amount,
        string? description,
        string? origin,
        string? movType,
        string? financialAccountExternalRef,
        string? category,
        string? tagsJson,
        CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    mov_date = @MovDate,
    amount_date = @AmountDate,
    amount = @Amount,
    description = @Description,
    origin = @Origin,
    mov_type = @MovType,
    financial_account_external_ref = COALESCE(@FinancialAccountExternalRef, financial_account_external_ref),
    ai_category = @Category,
    ai_tags_json = @TagsJson,
    review_status = 'reviewed',
    classification_source = 'manual',
    classification_version = 'line-reprocess-v1',
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                LineId = lineId,
                MovDate = movDate,
                AmountDate = amountDate,
                Amount = amount,
                Description = description,
                Origin = origin,
                MovType = movType,
                FinancialAccountExternalRef = financialAccountExternalRef,
                Category = category,
                TagsJson = tagsJson
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }
    /// <summary>
    /// Unlike UpdateLineForReprocessAsync, a null reference here clears the stored value. The method
    /// returns 0 when the line is not in the given tenant and import.
    /// </summary>
    public async Task<int> UpdateLineFinancialAccountExternalRefAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? financialAccountExternalRef,
        CancellationToken ct = default)
    {
        const string sql = """
UPDATE bank_statement_lines
SET
    financial_account_external_ref = @FinancialAccountExternalRef,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;
""";
        // The tenant and import filters mean a line id from a different import is left untouched
        // and the call reports 0.
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                LineId = lineId,
                FinancialAccountExternalRef = financialAccountExternalRef
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }
}
