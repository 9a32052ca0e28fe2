/*
 * Reads bank statement imports and their lines for one tenant through Dapper, and builds the
 * history used to auto-classify new lines. Every query runs on the connection and transaction held
 * by `_uow`, so the reads share one unit of work with the repository's writes. The lookup methods
 * each select one row into a row type and pass it to `Map`, returning null when nothing matches.
 * The classification context is built in memory: recent processed lines are fetched once, then
 * reduced to top categories, top tags and a list of examples.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;
using Dapper;
using System.Text.Json;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Builds the classification context from the tenant's own history. One query fetches recent
    /// processed lines that carry a category or tags, and everything else is computed in memory
    /// from that list.
    /// </summary>
    public async Task<BankStatementAutoClassificationContext> GetAutoClassificationContextAsync(
        string tenantId,
        int recentLimit,
        int topCategories,
        int topTags,
        CancellationToken ct = default)
    {
        // Caller limits are clamped, not rejected. A recentLimit of 10 becomes 50, 5000 becomes
        // 2000, a topCategories of 0 becomes 5, and a topTags of 500 becomes 100.
        int cap = Math.Clamp(recentLimit, 50, 2000);
        int capTopCategories = Math.Clamp(topCategories, 5, 50);
        int capTopTags = Math.Clamp(topTags, 10, 100);

        // Only processed lines with at least one AI result are read. Ordering by updated_utc with
        // NULLS LAST, then created_utc, puts the most recently touched lines first, and the
        // examples below depend on that order.
        const string recentSql = @"SELECT
    description AS Description,
    origin AS Origin,
    mov_type AS MovType,
    ai_category AS Category,
    ai_tags_json AS TagsJson
FROM bank_statement_lines
WHERE tenant_id = @TenantId
  AND status = 'processed'
  AND (
        ai_category IS NOT NULL
     OR ai_tags_json IS NOT NULL
  )
ORDER BY updated_utc DESC NULLS LAST, created_utc DESC
LIMIT @Limit;";

        // Passing `_uow.Transaction` runs the read inside the caller's open transaction, so it
        // sees rows written earlier in the same unit of work.
        var cmd = new CommandDefinition(
            recentSql,
            new { TenantId = tenantId, Limit = cap },
            _uow.Transaction,
            cancellationToken: ct);

        // The result is materialized once because the category, tag and example passes each
        // enumerate it again.
        var rows = (await _uow.Connection.QueryAsync<ClassificationContextRow>(cmd)).ToList();
        // With no history, an empty context is returned and none of the frequency work runs.
        if (rows.Count == 0)
            return new BankStatementAutoClassificationContext();

        // Frecuencias calculadas del historial real (transversal):
        var categoryFreq = rows
            .Select(r => PririVel.Domain.BankMovements.BankMovementClassificationCategories.NormalizeCategory(r.Category))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Where(c => !string.Equals(c, "uncategorized", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Take(capTopCategories)
            .Select(g => g.Key)
            .ToList();

        // Tags from every row are flattened through ParseTags, normalized, and blanks are dropped,
        // then ranked like categories. Unlike categories, no "uncategorized" value is filtered
        // out. For example, with food 3, fuel 3 and rent 1 and a cap of 10, the result is food,
        // fuel, rent, because equal counts fall back to key order.
        var tagFreq = rows
            .SelectMany(r => ParseTags(r.TagsJson))
            .Select(t => PririVel.Domain.BankMovements.BankMovementClassificationCategories.NormalizeTag(t))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .GroupBy(t => t)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Take(capTopTags)
            .Select(g => g.Key)
            .ToList();

        // Examples are the first 80 rows at most, which are the most recent given the query order.
        // Category and tags pass through the example normalizers instead of the frequency
        // normalizers.
        var examples = rows
            .Take(Math.Min(80, rows.Count))
            .Select(r => new BankStatementAutoClassificationExample
            {
                Description = r.Description,
                Origin = r.Origin,
                MovType = r.MovType,
                Category = NormalizeExampleCategory(r.Category),
                TagsJson = NormalizeTagJsonArray(r.TagsJson)
            })
            .ToList();

        // Returns the ranked keys only, without their counts.
        return new BankStatementAutoClassificationContext
        {
            TopCategories = categoryFreq,
            TopTags = tagFreq,
            RecentExamples = examples
        };
    }

    /// <summary>
    /// Loads one import by id, always filtered by tenant, so an id from another tenant yields null.
    /// </summary>
    public async Task<BankStatementImport?> GetByIdAsync(string tenantId, Guid importId, CancellationToken ct = default)
    {
        // Date-only period columns are cast to timestamp, and status is read as StatusRaw. `Map`
        // then builds the domain import from these raw row values.
        const string sql = @"SELECT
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
    updated_utc AS UpdatedUtc
FROM bank_statement_imports
WHERE tenant_id = @TenantId
  AND id = @ImportId
LIMIT 1;";

        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId }, _uow.Transaction, cancellationToken: ct);
        // LIMIT 1 keeps QuerySingleOrDefaultAsync from seeing more than one row, so it returns the
        // row or null and does not throw for multiple matches.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementImportRow>(cmd);
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Looks up an import by the pair of source type and source id within the tenant. It selects
    /// the same columns as GetByIdAsync, so a change to one column list usually needs the same
    /// change in the other.
    /// </summary>
    public async Task<BankStatementImport?> GetBySourceAsync(string tenantId, string sourceType, string sourceId, CancellationToken ct = default)
    {
        // There is no ORDER BY. If several imports share a source pair, which one LIMIT 1 returns
        // is not fixed by the query.
        const string sql = @"SELECT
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
    updated_utc AS UpdatedUtc
FROM bank_statement_imports
WHERE tenant_id = @TenantId
  AND source_type = @SourceType
  AND source_id = @SourceId
LIMIT 1;";

        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, SourceType = sourceType, SourceId = sourceId }, _uow.Transaction, cancellationToken: ct);
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementImportRow>(cmd);
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Loads a single statement line by id, scoped to the tenant, and maps it through the line
    /// overload of `Map`.
    /// </summary>
    public async Task<BankStatementLine?> GetLineByIdAsync(string tenantId, Guid lineId, CancellationToken ct = default)
    {
        // Nullable state columns are given defaults in SQL. A null duplicate_status reads as
        // 'unique', excluded_from_analytics as false, reprocess_status as 'idle' and
        // reprocess_attempt_count as 0, so the row type never receives null for these.
        const string sql = @"SELECT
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
  AND id = @LineId
LIMIT 1;";

        // Runs inside the unit of work's transaction like the other reads.
        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, LineId = lineId }, _uow.Transaction, cancellationToken: ct);
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(cmd);
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Finds a line by its position in an import: import id plus line number, still filtered by
    /// tenant. It returns null when that number was never stored.
    /// </summary>
    public async Task<BankStatementLine?> GetLineByImportLineNoAsync(string tenantId, Guid importId, int lineNo, CancellationToken ct = default)
    {
        // Uses the same column list and COALESCE defaults as GetLineByIdAsync, so the two mappings
        // stay consistent only if both lists are edited together.
        const string sql = @"SELECT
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
  AND line_no = @LineNo
LIMIT 1;";

        // Tenant, import and line number are all bound as parameters. With LIMIT 1, at most one
        // row reaches the mapper.
        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId, LineNo = lineNo }, _uow.Transaction, cancellationToken: ct);
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(cmd);
        // Returns null when no row matches; otherwise returns the mapped line.
        return row is null ? null : Map(row);
    }
}
