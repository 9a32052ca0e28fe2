/*
 * Inserts bank statement import headers and reads bank statement lines from PostgreSQL through
 * Dapper. Each command runs on the connection and transaction held by the shared _uow unit of
 * work, so these reads and writes take part in whatever transaction the caller has open. Query
 * results land in row types, and Map overloads turn them into domain objects. Every line read
 * filters by tenant id. GetLineForUpdateAsync also locks the row it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Inserts one import row and returns it as the database stored it. Values the insert does not
    /// set, such as the id, created/updated timestamps and the posting and ledger columns, come
    /// back in the result as the table filled them in.
    /// </summary>
    public async Task<BankStatementImport> InsertImportAsync(BankStatementImport import, CancellationToken ct = default)
    {
        // discarded_lines is not taken from the import object but computed here as total minus
        // processed minus failed, clamped at zero. For example, 10 total, 6 processed and 3 failed
        // store 1, while 5 total, 4 processed and 3 failed would give -2 and store 0. Period dates
        // are cast to timestamp in RETURNING so they read back as timestamps. status reads back
        // into StatusRaw as the text that was written.
        const string sql = @"
INSERT INTO bank_statement_imports
(
    tenant_id,
    user_id,
    source_type,
    source_id,
    original_file_name,
    currency,
    statement_kind,
    statement_confidence,
    ai_model,
    prompt_version,
    account_external_ref_hint,
    raw_json,
    status,
    total_lines,
    processed_lines,
    failed_lines,
    discarded_lines,
    error_message,
    imported_utc,
    completed_utc,
    statement_period_start_date,
    statement_period_end_date
)
VALUES
(
    @TenantId,
    @UserId,
    @SourceType,
    @SourceId,
    @OriginalFileName,
    @Currency,
    @StatementKind,
    @StatementConfidence,
    @AiModel,
    @PromptVersion,
    @AccountExternalRefHint,
    @RawJson,
    @Status,
    @TotalLines,
    @ProcessedLines,
    @FailedLines,
    GREATEST(@TotalLines - @ProcessedLines - @FailedLines, 0),
    @ErrorMessage,
    @ImportedUtc,
    @CompletedUtc,
    @StatementPeriodStartDate,
    @StatementPeriodEndDate
)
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
    ledger_deleted_utc AS LedgerDeletedUtc,
    ledger_deleted_by_user_id AS LedgerDeletedByUserId,
    ledger_deleted_reason AS LedgerDeletedReason,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        // RETURNING on a single-row INSERT yields exactly one row, which QuerySingleAsync
        // requires. Status is sent as the enum member's name via ToString, so the column holds
        // text rather than a number.
        var row = await _uow.Connection.QuerySingleAsync<BankStatementImportRow>(new CommandDefinition(
            sql,
            new
            {
                import.TenantId,
                import.UserId,
                import.SourceType,
                import.SourceId,
                import.OriginalFileName,
                import.Currency,
                import.StatementKind,
                import.StatementConfidence,
                import.AiModel,
                import.PromptVersion,
                import.AccountExternalRefHint,
                import.RawJson,
                Status = import.Status.ToString(),
                import.TotalLines,
                import.ProcessedLines,
                import.FailedLines,
                import.ErrorMessage,
                import.ImportedUtc,
                import.CompletedUtc,
                import.StatementPeriodStartDate,
                import.StatementPeriodEndDate
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // Map builds the domain import from the returned row, so the caller gets database-assigned
        // values instead of the object it passed in.
        return Map(row);
    }

    /// <summary>
    /// Reads one line and locks it for the rest of the _uow transaction. It matches on tenant,
    /// import and line id together, so a line id that belongs to another import or tenant returns
    /// null.
    /// </summary>
    public async Task<BankStatementLine?> GetLineForUpdateAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct = default)
    {
        // COALESCE substitutes 'unique', false, 'idle' and 0 when the duplicate, exclusion and
        // reprocess columns are null, so Map always receives a value for these fields. FOR UPDATE
        // holds a row lock that other writers must wait on until the transaction commits or rolls
        // back.
        const string sql = @"
SELECT
    id AS Id,
    import_id AS ImportId,
    financial_transaction_id AS FinancialTransactionId,
    financial_account_external_ref AS FinancialAccountExternalRef,
    tenant_id AS TenantId,
    line_no AS LineNo,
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
  AND id = @LineId
FOR UPDATE
LIMIT 1;";

        // QuerySingleOrDefaultAsync gives null when no row matches all three ids.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, ImportId = importId, LineId = lineId },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Returns the lines among lineIds that exist under this tenant and import. Ids that are not
    /// found are simply absent, and rows come back in database order, not in the order of lineIds.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> GetLinesByIdsAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<Guid> lineIds,
        CancellationToken ct = default)
    {
        // An empty id list returns an empty result without a database round trip.
        if (lineIds.Count == 0)
            return Array.Empty<BankStatementLine>();

        // Uses the same column list and COALESCE defaults as the locking single-line read, but
        // takes no lock. ANY matches each stored row once, so an id repeated in the input still
        // yields a single line.
        const string sql = @"
SELECT
    id AS Id,
    import_id AS ImportId,
    financial_transaction_id AS FinancialTransactionId,
    financial_account_external_ref AS FinancialAccountExternalRef,
    tenant_id AS TenantId,
    line_no AS LineNo,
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
  AND id = ANY(@LineIds);";

        // The ids are passed as an array so they bind as one value for the ANY(@LineIds)
        // comparison.
        var rows = await _uow.Connection.QueryAsync<BankStatementLineRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, ImportId = importId, LineIds = lineIds.ToArray() },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // Each row goes through the same Map used for single-line reads.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Looks up the financial transaction already linked to some line of this tenant that shares at
    /// least one of the four keys. Lines without a linked transaction are ignored. The search
    /// covers all imports of the tenant.
    /// </summary>
    public async Task<Guid?> GetLinkedFinancialTransactionIdByMovementKeysAsync(
        string tenantId,
        string? movementKey,
        string? strongMovementKey,
        string? fallbackMovementKey,
        string? weakSimilarityKey,
        CancellationToken ct = default)
    {
        // When all four keys are null or whitespace, there is nothing to match and null is
        // returned without querying. When at least one key has content, the other keys are sent as
        // they are, and any key that is not null takes part in the comparison.
        if (string.IsNullOrWhiteSpace(movementKey) &&
            string.IsNullOrWhiteSpace(strongMovementKey) &&
            string.IsNullOrWhiteSpace(fallbackMovementKey) &&
            string.IsNullOrWhiteSpace(weakSimilarityKey))
            return null;

        // The CASE ranks matches by key type: movement key 0, fallback 1, strong 2, weak 3, so a
        // fallback match outranks a strong match. Ties go to the most recently updated line, then
        // the most recently created. Example: line A matches only the strong key and line B only
        // the fallback key; B wins even if A was updated later.
        const string sql = @"
SELECT l.financial_transaction_id
FROM bank_statement_lines l
WHERE l.tenant_id = @TenantId
  AND l.financial_transaction_id IS NOT NULL
  AND (
        (@MovementKey IS NOT NULL AND l.movement_key = @MovementKey)
     OR (@StrongMovementKey IS NOT NULL AND l.strong_movement_key = @StrongMovementKey)
     OR (@FallbackMovementKey IS NOT NULL AND l.fallback_movement_key = @FallbackMovementKey)
     OR (@WeakSimilarityKey IS NOT NULL AND l.weak_similarity_key = @WeakSimilarityKey)
  )
ORDER BY
    CASE
        WHEN @MovementKey IS NOT NULL AND l.movement_key = @MovementKey THEN 0
        WHEN @FallbackMovementKey IS NOT NULL AND l.fallback_movement_key = @FallbackMovementKey THEN 1
        WHEN @StrongMovementKey IS NOT NULL AND l.strong_movement_key = @StrongMovementKey THEN 2
        WHEN @WeakSimilarityKey IS NOT NULL AND l.weak_similarity_key = @WeakSimilarityKey THEN 3
        ELSE 4
    END,
    l.updated_utc DESC,
    l.created_utc DESC
LIMIT 1;";

        // LIMIT 1 keeps the result to at most one row, and QuerySingleOrDefaultAsync<Guid?> maps
        // no match to null.
        return await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                MovementKey = movementKey,
                StrongMovementKey = strongMovementKey,
                FallbackMovementKey = fallbackMovementKey,
                WeakSimilarityKey = weakSimilarityKey
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns one more than the highest line_no in the import, or 1 for an import with no lines.
    /// Gaps are not reused: existing numbers 1, 2 and 5 give 6.
    /// </summary>
    public async Task<int> GetNextLineNoAsync(string tenantId, Guid importId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT COALESCE(MAX(line_no), 0) + 1
FROM bank_statement_lines
WHERE tenant_id = @TenantId
  AND import_id = @ImportId;";

        // ExecuteScalarAsync<int> reads the single computed value. COALESCE guarantees it is never
        // null.
        return await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, ImportId = importId },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Finds a line with the given source signature that has already been posted to a financial
    /// transaction, searching every import of the tenant. When several match, the most recently
    /// created one is returned.
    /// </summary>
    public async Task<BankStatementLine?> GetPostedLineBySourceSignatureAsync(
        string tenantId,
        string sourceSignature,
        CancellationToken ct = default)
    {
        // Unlike the other line reads, this query also selects source_line_no and
        // source_signature. It applies no COALESCE to reprocess_status or reprocess_attempt_count,
        // so null values reach Map unchanged.
        const string sql = @"
SELECT
    l.id AS Id,
    l.import_id AS ImportId,
    l.financial_transaction_id AS FinancialTransactionId,
    l.financial_account_external_ref AS FinancialAccountExternalRef,
    l.tenant_id AS TenantId,
    l.line_no AS LineNo,
    l.source_line_no AS SourceLineNo,
    l.source_signature AS SourceSignature,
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
    l.reprocess_status AS ReprocessStatusRaw,
    l.reprocess_phase AS ReprocessPhase,
    l.reprocess_message AS ReprocessMessage,
    l.reprocess_requested_utc AS ReprocessRequestedUtc,
    l.reprocess_started_utc AS ReprocessStartedUtc,
    l.reprocess_completed_utc AS ReprocessCompletedUtc,
    l.reprocess_requested_by_user_id AS ReprocessRequestedByUserId,
    l.reprocess_attempt_count AS ReprocessAttemptCount,
    l.created_utc AS CreatedUtc,
    l.updated_utc AS UpdatedUtc
FROM bank_statement_lines l
WHERE l.tenant_id = @TenantId
  AND l.source_signature = @SourceSignature
  AND l.financial_transaction_id IS NOT NULL
ORDER BY l.created_utc DESC
LIMIT 1;";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, SourceSignature = sourceSignature },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // Null means no posted line carries this signature for the tenant.
        return row is null ? null : Map(row);
    }
}
