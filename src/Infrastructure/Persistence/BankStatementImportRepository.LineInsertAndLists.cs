/*
 * Writes single bank statement lines to PostgreSQL and reads paged lists and autocomplete
 * suggestions, all through Dapper on the connection and transaction held by _uow, so each
 * statement joins whatever transaction that unit of work has open. An insert skips a line whose
 * non-null movement key already exists for the tenant and then returns null, and a separate update
 * later attaches a financial transaction id to a stored line. Backfill listing pages with a keyset
 * cursor over (created_utc, id), while import listing pages by offset. The two suggestion methods
 * build an escaped LIKE pattern, rank grouped values by recency and remove case-only duplicates in
 * memory.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Returns the inserted line as read back through RETURNING, so columns the INSERT does not
    /// set, such as id, financial_transaction_id, created_utc and updated_utc, carry whatever the
    /// table filled in. When another row of the same tenant already holds this movement key, DO
    /// NOTHING makes RETURNING yield no row and the method returns null rather than throwing. A
    /// line with a null movement key is not covered by the conflict target.
    /// </summary>
    public async Task<BankStatementLine?> InsertLineAsync(BankStatementLine line, CancellationToken ct)
    {
        // The WHERE movement_key IS NOT NULL after ON CONFLICT lets PostgreSQL infer a unique
        // index on (tenant_id, movement_key) limited to non-null keys as the arbiter; if no unique
        // index matches that target, PostgreSQL rejects the statement instead of inserting. In
        // RETURNING, the ::timestamp casts hand the two date columns to the mapper as timestamps,
        // and the COALESCE calls turn a NULL duplicate_status or excluded_from_analytics into
        // 'unique' and false.
        const string sql = """
        INSERT INTO bank_statement_lines
        (
            import_id,
            tenant_id,
            line_no,
            source_line_no,
            source_signature,
            movement_key,
            description,
            origin,
            mov_type,
            mov_date,
            amount_date,
            amount,
            account_balance,
            currency,
            raw_json,
            financial_account_external_ref,
            status,
            review_status,
            ai_tags_json,
            ai_category,
            ai_nature,
            ai_confidence,
            classification_source,
            classification_version,
            error_message,
            duplicate_status,
            duplicate_of_line_id,
            duplicate_score,
            duplicate_reason,
            strong_movement_key,
            fallback_movement_key,
            weak_similarity_key,
            excluded_from_analytics,
            excluded_reason,
            excluded_utc,
            excluded_by_user_id
        )
        VALUES
        (
            @ImportId,
            @TenantId,
            @LineNo,
            @SourceLineNo,
            @SourceSignature,
            @MovementKey,
            @Description,
            @Origin,
            @MovType,
            @MovDate,
            @AmountDate,
            @Amount,
            @AccountBalance,
            @Currency,
            @RawJson,
            @FinancialAccountExternalRef,
            @Status,
            @ReviewStatus,
            @AiTagsJson,
            @AiCategory,
            @AiNature,
            @AiConfidence,
            @ClassificationSource,
            @ClassificationVersion,
            @ErrorMessage,
            @DuplicateStatus,
            @DuplicateOfLineId,
            @DuplicateScore,
            @DuplicateReason,
            @StrongMovementKey,
            @FallbackMovementKey,
            @WeakSimilarityKey,
            @ExcludedFromAnalytics,
            @ExcludedReason,
            @ExcludedUtc,
            @ExcludedByUserId
        )
        ON CONFLICT (tenant_id, movement_key)
        WHERE movement_key IS NOT NULL
        DO NOTHING
        RETURNING
            id AS Id,
            import_id AS ImportId,
            financial_transaction_id AS FinancialTransactionId,
            financial_account_external_ref AS FinancialAccountExternalRef,
            tenant_id AS TenantId,
            line_no AS LineNo,
            source_line_no AS SourceLineNo,
            source_signature AS SourceSignature,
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
            created_utc AS CreatedUtc,
            updated_utc AS UpdatedUtc;
        """;

        // The three status enums are sent as their ToString names, the same text that comes back
        // in the *Raw columns; every other property binds by name, so each anonymous-object
        // property must keep the exact name of its @ parameter. QuerySingleOrDefaultAsync gives
        // null when the conflict clause suppressed the row.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(
            new CommandDefinition(sql, new
            {
                line.ImportId,
                line.TenantId,
                line.LineNo,
                line.SourceLineNo,
                line.SourceSignature,
                line.MovementKey,
                line.Description,
                line.Origin,
                line.MovType,
                line.MovDate,
                line.AmountDate,
                line.Amount,
                line.AccountBalance,
                line.Currency,
                line.RawJson,
                line.FinancialAccountExternalRef,
                Status = line.Status.ToString(),
                ReviewStatus = line.ReviewStatus.ToString(),
                line.AiTagsJson,
                line.AiCategory,
                line.AiNature,
                line.AiConfidence,
                line.ClassificationSource,
                line.ClassificationVersion,
                line.ErrorMessage,
                DuplicateStatus = line.DuplicateStatus.ToString(),
                line.DuplicateOfLineId,
                line.DuplicateScore,
                line.DuplicateReason,
                line.StrongMovementKey,
                line.FallbackMovementKey,
                line.WeakSimilarityKey,
                line.ExcludedFromAnalytics,
                line.ExcludedReason,
                line.ExcludedUtc,
                line.ExcludedByUserId
            }, transaction: _uow.Transaction, cancellationToken: ct));

        // Null here means the movement key was already present for the tenant, so no row was
        // written.
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Sets financial_transaction_id on one line and bumps updated_utc, returning the affected-row
    /// count from ExecuteAsync. The result is 1 only when tenant, import and line id all match and
    /// 0 otherwise, for example when the line belongs to a different import; a second call for the
    /// same line overwrites the earlier transaction id.
    /// </summary>
    public async Task<int> LinkLineToFinancialTransactionAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        Guid financialTransactionId,
        CancellationToken ct)
    {
        const string sql = """
        UPDATE bank_statement_lines
        SET
            financial_transaction_id = @FinancialTransactionId,
            updated_utc = now()
        WHERE tenant_id = @TenantId
          AND import_id = @ImportId
          AND id = @LineId;
        """;

        return await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                ImportId = importId,
                LineId = lineId,
                FinancialTransactionId = financialTransactionId
            }, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns one page of processed lines of a tenant created in the half-open window [fromUtc,
    /// toUtc), ordered by created_utc then id. The caller passes the CreatedUtc and Id of the last
    /// row received as the cursor for the next page and a null cursor for the first page. Unlike
    /// the insert's RETURNING list, this query also reads the reprocess columns, defaulting their
    /// status to 'idle' and the attempt count to 0.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> ListBackfillCandidatesAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        DateTimeOffset? cursorCreatedUtc,
        Guid? cursorLineId,
        int pageSize,
        CancellationToken ct)
    {
        // A request of 50 becomes 100 and one of 5000 becomes 2000, so a page can hold more rows
        // than pageSize asked for.
        var safePageSize = Math.Clamp(pageSize, 100, 2000);

        // The cursor test admits rows strictly after the cursor time, or at the same time with a
        // larger id; with a page that ended at (10:00, id B), the next page starts at (10:00, C)
        // and never repeats (10:00, A). Sorting by id as a tiebreaker is what keeps rows that
        // share a created_utc from being skipped or returned twice, and the window bounds still
        // apply on every page.
        const string sql = """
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
          AND status = 'processed'
          AND created_utc >= @FromUtc
          AND created_utc < @ToUtc
          AND (
                @CursorCreatedUtc IS NULL
             OR created_utc > @CursorCreatedUtc
             OR (created_utc = @CursorCreatedUtc AND id > COALESCE(@CursorLineId, '00000000-0000-0000-0000-000000000000'::uuid))
          )
        ORDER BY created_utc ASC, id ASC
        LIMIT @PageSize;
        """;

        var rows = await _uow.Connection.QueryAsync<BankStatementLineRow>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                FromUtc = fromUtc,
                ToUtc = toUtc,
                CursorCreatedUtc = cursorCreatedUtc,
                CursorLineId = cursorLineId,
                PageSize = safePageSize
            }, transaction: _uow.Transaction, cancellationToken: ct));

        // Each row is converted by Map, so the list keeps the SQL order.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Pages a tenant's imports newest first by OFFSET and LIMIT. A null status lists every status;
    /// otherwise the enum's ToString name is compared with the stored status text.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementImport>> ListByTenantAsync(
        string tenantId,
        int page,
        int pageSize,
        BankStatementImportStatus? status,
        CancellationToken ct)
    {
        // Page 0 or a negative page is read as page 1.
        var safePage = Math.Max(1, page);
        // A size of 5 becomes 10 and 500 becomes 200.
        var safePageSize = Math.Clamp(pageSize, 10, 200);
        // Page 3 with size 25 skips 50 rows; page 1 always skips none.
        var offset = (safePage - 1) * safePageSize;

        const string sql = """
        SELECT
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
          AND (@Status IS NULL OR status = @Status)
        ORDER BY created_utc DESC
        OFFSET @Offset
        LIMIT @PageSize;
        """;

        var rows = await _uow.Connection.QueryAsync<BankStatementImportRow>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                Status = status?.ToString(),
                Offset = offset,
                PageSize = safePageSize
            }, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns up to limit distinct descriptions of the tenant that contain the query,
    /// case-insensitively, most recently updated first.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLineDescriptionSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct)
    {
        // A limit of 0 or less still asks for one suggestion, and anything above 20 asks for 20.
        var safeLimit = Math.Clamp(limit, 1, 20);
        var normalizedQuery = (query ?? string.Empty).Trim();
        // A null or blank query becomes "%", matching every non-empty description. Otherwise % and
        // _ are prefixed with a backslash so they match literally and the text is wrapped in % for
        // a contains match: " a_b " becomes "%a\_b%".
        var pattern = string.IsNullOrWhiteSpace(normalizedQuery)
            ? "%"
            : $"%{normalizedQuery.Replace("%", "\\%").Replace("_", "\\_")}%";

        // Grouping by the trimmed text merges "Rent" and " Rent " into one suggestion whose
        // last_seen is their latest updated_utc, with ties ordered by text. ESCAPE '\' pairs with
        // the backslashes added in C#. Grouping is case-sensitive, so "RENT" and "rent" are
        // separate rows here and each uses one LIMIT slot.
        const string sql = """
        SELECT suggestion
        FROM (
            SELECT
                trim(description) AS suggestion,
                max(updated_utc) AS last_seen
            FROM bank_statement_lines
            WHERE tenant_id = @TenantId
              AND coalesce(trim(description), '') <> ''
              AND lower(description) LIKE lower(@Pattern) ESCAPE '\'
            GROUP BY trim(description)
        ) s
        ORDER BY s.last_seen DESC, s.suggestion ASC
        LIMIT @Limit;
        """;

        var rows = await _uow.Connection.QueryAsync<string>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                Pattern = pattern,
                Limit = safeLimit
            }, transaction: _uow.Transaction, cancellationToken: ct));

        // PostgreSQL's trim removes only spaces, so a value made only of tabs passes the SQL
        // filter and is dropped here by .NET Trim. Distinct keeps the first, most recent spelling
        // of each case-insensitive value; since it runs after LIMIT, case-only duplicates can
        // leave fewer than limit items.
        return rows
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Same pattern building, grouping, ranking and in-memory cleanup as the description
    /// suggestions, applied to the origin column.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLineOriginSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct)
    {
        // A limit of 0 becomes 1 and 50 becomes 20.
        var safeLimit = Math.Clamp(limit, 1, 20);
        var normalizedQuery = (query ?? string.Empty).Trim();
        // "%" for a blank query; otherwise % and _ are escaped and the text is wrapped for a
        // contains match.
        var pattern = string.IsNullOrWhiteSpace(normalizedQuery)
            ? "%"
            : $"%{normalizedQuery.Replace("%", "\\%").Replace("_", "\\_")}%";

        // LIKE runs on the untrimmed lower(origin), which still matches because the pattern starts
        // and ends with %, while grouping uses the trimmed value.
        const string sql = """
        SELECT suggestion
        FROM (
            SELECT
                trim(origin) AS suggestion,
                max(updated_utc) AS last_seen
            FROM bank_statement_lines
            WHERE tenant_id = @TenantId
              AND coalesce(trim(origin), '') <> ''
              AND lower(origin) LIKE lower(@Pattern) ESCAPE '\'
            GROUP BY trim(origin)
        ) s
        ORDER BY s.last_seen DESC, s.suggestion ASC
        LIMIT @Limit;
        """;

        var rows = await _uow.Connection.QueryAsync<string>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                Pattern = pattern,
                Limit = safeLimit
            }, transaction: _uow.Transaction, cancellationToken: ct));

        // Drops whitespace-only values that SQL trim let through and keeps the most recent
        // spelling of each case-insensitive duplicate.
        return rows
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
