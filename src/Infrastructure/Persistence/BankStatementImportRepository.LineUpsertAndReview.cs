/*
 * Stores the parsed lines of a bank statement import and later records review and classification
 * changes on them. UpsertLinesAsync inserts lines one at a time and skips any line whose movement
 * key the tenant already has. It maps each row the database returns back into a domain object. The
 * three update methods each limit their UPDATE to a tenant, an import and one or more line ids,
 * stamp updated_utc, and return the number of rows affected. Every command runs on _uow's
 * connection and inside its transaction, so the caller's unit of work decides when these writes
 * commit.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Returns only the lines that were actually inserted, in input order. Lines skipped by the
    /// conflict clause are left out, so the result can be shorter than the input. For example, with
    /// three lines whose second movement key is already stored for the tenant, the method returns
    /// two lines.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> UpsertLinesAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<BankStatementLine> lines,
        CancellationToken ct)
    {
        // With empty input the method returns before building SQL or touching the connection.
        if (lines.Count == 0)
            return Array.Empty<BankStatementLine>();

        // The conflict target, with its WHERE clause, matches a partial unique index on
        // (tenant_id, movement_key) over non-null keys. Lines with a null MovementKey are
        // therefore never deduplicated here. A skipped insert makes RETURNING yield no row.
        // RETURNING casts the dates to timestamp, defaults a null duplicate_status to 'unique' and
        // a null exclusion flag to false. It also aliases the status columns as *Raw, which is the
        // form Map reads.
        var sql = """
            INSERT INTO bank_statement_lines
            (
                import_id,
                tenant_id,
                line_no, source_line_no, source_signature, movement_key,
                description, origin, mov_type,
                mov_date, amount_date, amount, account_balance, currency,
                raw_json, financial_account_external_ref, status, review_status,
                ai_tags_json, ai_category, ai_nature, ai_confidence,
                classification_source, classification_version, error_message,
                duplicate_status, duplicate_of_line_id, duplicate_score, duplicate_reason,
                strong_movement_key, fallback_movement_key, weak_similarity_key,
                excluded_from_analytics, excluded_reason, excluded_utc, excluded_by_user_id
            )
            VALUES
            (
                @ImportId, @TenantId,
                @LineNo, @SourceLineNo, @SourceSignature, @MovementKey,
                @Description, @Origin, @MovType,
                @MovDate, @AmountDate, @Amount, @AccountBalance, @Currency,
                @RawJson, @FinancialAccountExternalRef, @Status, @ReviewStatus,
                @AiTagsJson, @AiCategory, @AiNature, @AiConfidence,
                @ClassificationSource, @ClassificationVersion, @ErrorMessage,
                @DuplicateStatus, @DuplicateOfLineId, @DuplicateScore, @DuplicateReason,
                @StrongMovementKey, @FallbackMovementKey, @WeakSimilarityKey,
                @ExcludedFromAnalytics, @ExcludedReason, @ExcludedUtc, @ExcludedByUserId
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

        // The input count is an upper bound on the result, so the list never has to grow.
        var inserted = new List<BankStatementLine>(lines.Count);

        foreach (var l in lines)
        {
            // The three enums are written as their ToString names, so the stored text matches the
            // enum member names that come back through the *Raw columns.
            var parameters = new
            {
                ImportId = importId,
                TenantId = tenantId,
                l.LineNo,
                l.SourceLineNo,
                l.SourceSignature,
                l.MovementKey,
                l.Description,
                l.Origin,
                l.MovType,
                l.MovDate,
                l.AmountDate,
                l.Amount,
                l.AccountBalance,
                l.Currency,
                l.RawJson,
                l.FinancialAccountExternalRef,
                Status        = l.Status.ToString(),
                ReviewStatus  = l.ReviewStatus.ToString(),
                l.AiTagsJson,
                l.AiCategory,
                l.AiNature,
                l.AiConfidence,
                l.ClassificationSource,
                l.ClassificationVersion,
                l.ErrorMessage,
                DuplicateStatus = l.DuplicateStatus.ToString(),
                l.DuplicateOfLineId,
                l.DuplicateScore,
                l.DuplicateReason,
                l.StrongMovementKey,
                l.FallbackMovementKey,
                l.WeakSimilarityKey,
                l.ExcludedFromAnalytics,
                l.ExcludedReason,
                l.ExcludedUtc,
                l.ExcludedByUserId
            };

            // Each line costs its own database round trip. If one insert throws, the loop stops
            // and the earlier inserts remain pending in the caller's transaction.
            var cmd = new CommandDefinition(sql, parameters, _uow.Transaction, cancellationToken: ct);

            // A null result means the insert was skipped by ON CONFLICT DO NOTHING.
            var rowData = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementLineRow>(cmd);
            if (rowData is not null)
                inserted.Add(Map(rowData));
        }

        return inserted;
    }

    /// <summary>
    /// Applies one review status to many lines at once. Ids that do not belong to this tenant and
    /// import are ignored. A repeated id matches its row only once, so the returned count can be
    /// lower than lineIds.Count.
    /// </summary>
    public async Task<int> UpdateLineReviewStatusAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<Guid> lineIds,
        BankStatementLineReviewStatus reviewStatus,
        CancellationToken ct)
    {
        if (lineIds.Count == 0)
            return 0;

        const string sql = """
            UPDATE bank_statement_lines
            SET
                review_status = @ReviewStatus,
                updated_utc = now()
            WHERE tenant_id = @TenantId
              AND import_id = @ImportId
              AND id = ANY(@LineIds);
            """;

        // The ids are passed as an array so that the single @LineIds parameter can feed
        // PostgreSQL's ANY operator.
        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            ReviewStatus = reviewStatus.ToString(),
            LineIds = lineIds.ToArray()
        }, _uow.Transaction, cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Overwrites the category and the tags JSON, and a null value clears them. It also marks the
    /// line as reviewed and manually classified, using the fixed version 'user-v1'. Returns 0 when
    /// the line is not in the given tenant and import.
    /// </summary>
    public async Task<int> UpdateManualClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? tagsJson,
        CancellationToken ct)
    {
        const string sql = """
            UPDATE bank_statement_lines
            SET
                ai_category = @Category,
                ai_tags_json = @TagsJson,
                review_status = 'reviewed',
                classification_source = 'manual',
                classification_version = 'user-v1',
                updated_utc = now()
            WHERE tenant_id = @TenantId
              AND import_id = @ImportId
              AND id = @LineId;
            """;

        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            Category = category,
            TagsJson = tagsJson
        }, _uow.Transaction, cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Nature and confidence are overwritten as given, so null clears them. Source and version
    /// change only when a non-null value is passed, because COALESCE keeps the stored value
    /// otherwise. For example, with source null and version "v2", the existing source stays and the
    /// version becomes "v2".
    /// </summary>
    public async Task<int> UpdateManualClassificationOutcomeAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct)
    {
        const string sql = """
            UPDATE bank_statement_lines
            SET
                ai_nature = @Nature,
                ai_confidence = @Confidence,
                classification_source = COALESCE(@Source, classification_source),
                classification_version = COALESCE(@Version, classification_version),
                updated_utc = now()
            WHERE tenant_id = @TenantId
              AND import_id = @ImportId
              AND id = @LineId;
            """;

        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ImportId = importId,
            LineId = lineId,
            Nature = nature,
            Confidence = confidence,
            Source = source,
            Version = version
        }, _uow.Transaction, cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }
}
