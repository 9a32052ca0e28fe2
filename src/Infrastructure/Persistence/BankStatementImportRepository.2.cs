using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    public async Task<BankStatementImport> UpdateImportStatusAsync(
        string tenantId,
        Guid importId,
        BankStatementImportStatus status,
        int totalLines,
        int processedLines,
        int failedLines,
        string? errorMessage,
        DateTimeOffset? completedUtc,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_statement_imports
SET
    status = @Status,
    total_lines = @TotalLines,
    processed_lines = @ProcessedLines,
    failed_lines = @FailedLines,
    error_message = @ErrorMessage,
    completed_utc = @CompletedUtc,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @ImportId
RETURNING
    id,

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

    statement_period_start_date AS StatementPeriodStartDate,
    statement_period_end_date AS StatementPeriodEndDate,

    ledger_deleted_utc AS LedgerDeletedUtc,
    ledger_deleted_by_user_id AS LedgerDeletedByUserId,
    ledger_deleted_reason AS LedgerDeletedReason,

    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        // This opens its own connection outside _uow, so the update commits on its own and is not
        // rolled back with the caller's unit of work.
        await using var conn = DbConnectionFactory.CreateOpen();

        // QuerySingleAsync throws when no row matches tenant and id, so a wrong tenant or unknown
        // import surfaces as an exception rather than a null.
        var row = await conn.QuerySingleAsync<BankStatementImportRow>(new CommandDefinition(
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
            cancellationToken: ct));

        return Map(row);
    }

    /// <summary>
    /// Runs on the unit-of-work connection and transaction, so the caller must have one open. The
    /// change commits or rolls back with the rest of that work. It returns the number of lines
    /// unlinked, and 0 when the import has no lines.
    /// </summary>
    private async Task<int> _ClearLineLinksAndSignalsByImportIdAsync(
        string tenantId,
        Guid importId,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_statement_lines
SET financial_transaction_id = NULL,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId;";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Scoped by tenant, import and line together, so a line id from another import or tenant
    /// matches nothing and returns 0.
    /// </summary>
    private async Task<int> _ClearLineLinkAndSignalsByLineIdAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_statement_lines
SET
    financial_transaction_id = NULL,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                LineId = lineId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Deletes inside the caller's transaction. The result is 0 when the line does not exist under
    /// this tenant and import, and the caller can treat that as not found.
    /// </summary>
    private async Task<int> _DeleteLineByIdAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct)
    {
        const string sql = @"
DELETE FROM bank_statement_lines
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
  AND id = @LineId;";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId,
                LineId = lineId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    private static BankStatementImport Map(BankStatementImportRow row)
    {
        // Unknown stored statuses never throw. The legacy text "partial" reads as Processing, and
        // any other unparsable value falls back to Uploaded. Matching is case-insensitive, so text
        // written by status.ToString() parses back.
        var status = Enum.TryParse<BankStatementImportStatus>(row.StatusRaw, ignoreCase: true, out var parsedStatus)
                     ? parsedStatus
                     : (string.Equals(row.StatusRaw, "partial", StringComparison.OrdinalIgnoreCase)
                         ? BankStatementImportStatus.Processing
                         : BankStatementImportStatus.Uploaded);

        return new BankStatementImport
        {
            Id = row.Id,

            TenantId = row.TenantId,
            UserId = row.UserId,

            SourceType = row.SourceType,
            SourceId = row.SourceId,

            OriginalFileName = row.OriginalFileName,
            Currency = row.Currency,

            StatementKind = string.IsNullOrWhiteSpace(row.StatementKind)
                            ? "unknown"
                            : row.StatementKind,
            StatementConfidence = row.StatementConfidence,

            AiModel = row.AiModel,
            PromptVersion = row.PromptVersion,

            AccountExternalRefHint = row.AccountExternalRefHint,

            RawJson = row.RawJson,

            Status = status,
            TotalLines = row.TotalLines,
            ProcessedLines = row.ProcessedLines,
            FailedLines = row.FailedLines,
            DiscardedLines = row.DiscardedLines,

            ErrorMessage = row.ErrorMessage,

            ImportedUtc = row.ImportedUtc,
            CompletedUtc = row.CompletedUtc,

            StatementPeriodStartDate = row.StatementPeriodStartDate,
            StatementPeriodEndDate = row.StatementPeriodEndDate,

            LedgerDeletedUtc = row.LedgerDeletedUtc,
            LedgerDeletedByUserId = row.LedgerDeletedByUserId,
            LedgerDeletedReason = row.LedgerDeletedReason,

            CreatedUtc = row.CreatedUtc,
            UpdatedUtc = row.UpdatedUtc
        };
    }

    private sealed class BankStatementImportRow
    {
        public Guid Id { get; set; }

        public string TenantId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;

        public string SourceType { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;

        public string? OriginalFileName { get; set; }
        public string Currency { get; set; } = "EUR";

        public string? StatementKind { get; set; }
        public decimal? StatementConfidence { get; set; }

        public string? AiModel { get; set; }
        public string? PromptVersion { get; set; }

        public string? AccountExternalRefHint { get; set; }

        public string? RawJson { get; set; }

        public string StatusRaw { get; set; } = string.Empty;
        public int TotalLines { get; set; }
        public int ProcessedLines { get; set; }
        public int FailedLines { get; set; }
        public int DiscardedLines { get; set; }

        public string? ErrorMessage { get; set; }

        public DateTimeOffset? ImportedUtc { get; set; }
        public DateTimeOffset? CompletedUtc { get; set; }

        public DateTime? StatementPeriodStartDate { get; set; }
        public DateTime? StatementPeriodEndDate { get; set; }

        public DateTimeOffset? LedgerDeletedUtc { get; set; }
        public string? LedgerDeletedByUserId { get; set; }
        public string? LedgerDeletedReason { get; set; }

        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
    }

        private static BankStatementLine Map(BankStatementLineRow row)
    {

        // Unparsable line statuses fall back to ReadyToPost, review status falls back to
        // AutoClassified, and duplicate status falls back to Unique. Parsing ignores case.
        var status = Enum.TryParse<BankStatementLineStatus>(row.StatusRaw, ignoreCase: true, out var parsedStatus)
                 ? parsedStatus
                 : BankStatementLineStatus.ReadyToPost;

        var reviewStatus = Enum.TryParse<BankStatementLineReviewStatus>(row.ReviewStatusRaw, ignoreCase: true, out var parsedReviewStatus)
                   ? parsedReviewStatus
                   : BankStatementLineReviewStatus.AutoClassified;

        var duplicateStatus = Enum.TryParse<BankStatementDuplicateStatus>(row.DuplicateStatusRaw, ignoreCase: true, out var parsedDuplicateStatus)
                      ? parsedDuplicateStatus
                      : BankStatementDuplicateStatus.Unique;

        return new BankStatementLine
        {
            Id = row.Id,

            ImportId = row.ImportId,
            FinancialTransactionId = row.FinancialTransactionId,
            FinancialAccountExternalRef = row.FinancialAccountExternalRef,

            TenantId = row.TenantId,

            LineNo = row.LineNo,
            SourceLineNo = row.SourceLineNo,

            SourceSignature = row.SourceSignature,
            MovementKey = row.MovementKey,

            Description = row.Description,
            Origin = row.Origin,
            MovType = row.MovType,

            MovDate = row.MovDate,
            AmountDate = row.AmountDate,

            Amount = row.Amount,
            AccountBalance = row.AccountBalance,

            Currency = row.Currency,

            RawJson = row.RawJson,

            Status = status,
            ReviewStatus = reviewStatus,

            DuplicateStatus = duplicateStatus,
            DuplicateOfLineId = row.DuplicateOfLineId,
            DuplicateScore = row.DuplicateScore,
            DuplicateReason = row.DuplicateReason,

            StrongMovementKey = row.StrongMovementKey,
            FallbackMovementKey = row.FallbackMovementKey,
            WeakSimilarityKey = row.WeakSimilarityKey,

            ExcludedFromAnalytics = row.ExcludedFromAnalytics,
            ExcludedReason = row.ExcludedReason,
            ExcludedUtc = row.ExcludedUtc,
            ExcludedByUserId = row.ExcludedByUserId,

            AiTagsJson = row.AiTagsJson,
            AiCategory = row.AiCategory,
            AiNature = row.AiNature,
            AiConfidence = row.AiConfidence,

            ClassificationSource = row.ClassificationSource,
            ClassificationVersion = row.ClassificationVersion,

            ErrorMessage = row.ErrorMessage,

            ReprocessStatus = string.IsNullOrWhiteSpace(row.ReprocessStatusRaw)
                               ? "idle"
                               : row.ReprocessStatusRaw!,
            ReprocessPhase = row.ReprocessPhase,
            ReprocessMessage = row.ReprocessMessage,
            ReprocessRequestedUtc = row.ReprocessRequestedUtc,
            ReprocessStartedUtc = row.ReprocessStartedUtc,
            ReprocessCompletedUtc = row.ReprocessCompletedUtc,
            ReprocessRequestedByUserId = row.ReprocessRequestedByUserId,
            ReprocessAttemptCount = row.ReprocessAttemptCount,

            CreatedUtc = row.CreatedUtc,
            UpdatedUtc = row.UpdatedUtc
        };
    }

    private sealed class BankStatementLineRow
    {
        public Guid Id { get; set; }

        public Guid ImportId { get; set; }
        public Guid? FinancialTransactionId { get; set; }
        public string? FinancialAccountExternalRef { get; set; }

        public string TenantId { get; set; } = string.Empty;

        public int LineNo { get; set; }
        public int? SourceLineNo { get; set; }

        public string? SourceSignature { get; set; }
        public string? MovementKey { get; set; }

        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? MovType { get; set; }

        public DateTime? MovDate { get; set; }
        public DateTime? AmountDate { get; set; }

        public decimal? Amount { get; set; }
        public decimal? AccountBalance { get; set; }

        public string Currency { get; set; } = "EUR";

        public string? RawJson { get; set; }

        public string StatusRaw { get; set; } = string.Empty;
        public string ReviewStatusRaw { get; set; } = string.Empty;
        public string DuplicateStatusRaw { get; set; } = BankStatementDuplicateStatus.Unique.ToString();

        public Guid? DuplicateOfLineId { get; set; }
        public decimal? DuplicateScore { get; set; }
        public string? DuplicateReason { get; set; }

        public string? StrongMovementKey { get; set; }
        public string? FallbackMovementKey { get; set; }
        public string? WeakSimilarityKey { get; set; }

        public bool ExcludedFromAnalytics { get; set; }
        public string? ExcludedReason { get; set; }
        public DateTimeOffset? ExcludedUtc { get; set; }
        public string? ExcludedByUserId { get; set; }

        public string? AiTagsJson { get; set; }
        public string? AiCategory { get; set; }
        public string? AiNature { get; set; }
        public decimal? AiConfidence { get; set; }

        public string? ClassificationSource { get; set; }
        public string? ClassificationVersion { get; set; }

        public string? ErrorMessage { get; set; }

        public string ReprocessStatusRaw { get; set; } = "idle";
        public string? ReprocessPhase { get; set; }
        public string? ReprocessMessage { get; set; }
        public DateTimeOffset? ReprocessRequestedUtc { get; set; }
        public DateTimeOffset? ReprocessStartedUtc { get; set; }
        public DateTimeOffset? ReprocessCompletedUtc { get; set; }
        public string? ReprocessRequestedByUserId { get; set; }
        public int ReprocessAttemptCount { get; set; }

        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
    }

        /// <summary>
        /// Accepts a JSON array whose items are plain strings or objects. For an object, a string
        /// "value" wins over a string "key", and objects with neither are skipped. Values are
        /// trimmed, and blank entries are dropped. For example, ["a", {"value":" b "}, {"key":"c"},
        /// 5] gives a, b, c.
        /// </summary>
        private static IReadOnlyList<string> ParseTags(string? tagsJson)
    {
        if (string.IsNullOrWhiteSpace(tagsJson))
            return Array.Empty<string>();

        // Malformed JSON yields an empty list instead of an error, so one bad row cannot break
        // context building.
        try
        {
            using var doc = JsonDocument.Parse(tagsJson);

            // A non-array root such as an object or string also yields no tags.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            var tags = new List<string>();

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    var value = element.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        tags.Add(value.Trim());

                    continue;
                }

                if (element.ValueKind == JsonValueKind.Object)
                {
                    if (element.TryGetProperty("value", out var valueProp)
                        && valueProp.ValueKind == JsonValueKind.String)
                    {
                        var value = valueProp.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                            tags.Add(value.Trim());

                        continue;
                    }

                    if (element.TryGetProperty("key", out var keyProp)
                        && keyProp.ValueKind == JsonValueKind.String)
                    {
                        var value = keyProp.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                            tags.Add(value.Trim());
                    }
                }
            }

            return tags;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private sealed class ClassificationContextRow
    {
        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? MovType { get; set; }
        public string? Category { get; set; }
        public string? TagsJson { get; set; }
    }

    /// <summary>
    /// Returns null both for blank input and for anything that normalizes to "uncategorized", so
    /// examples never carry that category as a label.
    /// </summary>
    private static string? NormalizeExampleCategory(string? category)
    {
        var normalized = BankMovementClassificationCategories.NormalizeCategory(category);

        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        if (string.Equals(normalized, "uncategorized", StringComparison.OrdinalIgnoreCase))
            return null;

        return normalized;
    }

    /// <summary>
    /// Returns null rather than "[]" when no allowed tags remain, so examples with no usable tags
    /// carry no tag field.
    /// </summary>
    private static string? NormalizeTagJsonArray(string? tagsJson)
    {
        var tags = BankMovementClassificationCategories.FilterAllowedTags(ParseTags(tagsJson));

        if (tags.Count == 0)
            return null;

        return JsonSerializer.Serialize(tags);
    }

        public async Task<BankStatementImport?> TryClaimForPostingAsync(
        string tenantId,
        Guid importId,
        string workerId,
        CancellationToken ct)
    {
        // The claim is a single conditional UPDATE, so when two workers race for the same import
        // only one gets a row back. An import qualifies only while ledger_status is 'none' and its
        // status is either 'processed' or 'posting' with updated_utc null or more than 10 minutes
        // old. That second case lets a stalled claim be taken over.
        const string sql = @"
UPDATE bank_statement_imports
SET status = 'posting'::bank_statement_import_status
WHERE tenant_id   = @TenantId
  AND id          = @ImportId
  AND ledger_status = 'none'
  AND (
        status = 'processed'
        OR (status = 'posting' AND (updated_utc IS NULL OR updated_utc < now() - INTERVAL '10 minutes'))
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

    statement_period_start_date AS StatementPeriodStartDate,
    statement_period_end_date AS StatementPeriodEndDate,

    ledger_deleted_utc AS LedgerDeletedUtc,
    ledger_deleted_by_user_id AS LedgerDeletedByUserId,
    ledger_deleted_reason AS LedgerDeletedReason,

    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        // This runs on a separate connection, not _uow, so the claim is committed immediately and
        // stays visible to other workers.
        await using var conn = DbConnectionFactory.CreateOpen();

        var row = await conn.QuerySingleOrDefaultAsync<BankStatementImportRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ImportId = importId
            },
            cancellationToken: ct));

        // A null result means the import was not claimable: it is missing, belongs to another
        // tenant, is already posted, or is held by a claim less than 10 minutes old.
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Builds the prompt context from this tenant's rows only. Top categories come from the most
    /// recent recentLimit categorized lines, while top tags are counted over every line of the
    /// tenant that has tags.
    /// </summary>
    public async Task<BankStatementAutoClassificationContext> GetTenantAutoClassificationContextAsync(
        string tenantId,
        int recentLimit,
        int topCategories,
        int topTags,
        CancellationToken ct)
    {
        // Rows with an empty or "uncategorized" category are excluded here. The newest updates
        // come first, and the LIMIT bounds how many rows feed both the category counts and the
        // examples.
        const string recentSql = @"
SELECT
    l.description AS ""Description"",
    l.origin AS ""Origin"",
    l.mov_type AS ""MovType"",
    l.ai_category AS ""Category"",
    l.ai_tags_json::text AS ""TagsJson""
FROM bank_statement_lines l
WHERE l.tenant_id = @TenantId
  AND COALESCE(l.ai_category, '') <> ''
  AND lower(COALESCE(l.ai_category, '')) <> 'uncategorized'
ORDER BY l.updated_utc DESC
LIMIT @RecentLimit;";

        // This query has no LIMIT, so the tag tally covers the tenant's whole line history.
        const string tagsSql = @"
SELECT
    l.ai_tags_json::text AS ""TagsJson""
FROM bank_statement_lines l
WHERE l.tenant_id = @TenantId
  AND l.ai_tags_json IS NOT NULL;";

        await using var conn = DbConnectionFactory.CreateOpen();

        // Dapper buffers results by default, so recentRows can be enumerated twice below without
        // re-querying.
        var recentRows = await conn.QueryAsync<ClassificationContextRow>(new CommandDefinition(
            recentSql,
            new { TenantId = tenantId, RecentLimit = recentLimit },
            cancellationToken: ct));

        var tagRows = await conn.QueryAsync<ClassificationContextRow>(new CommandDefinition(
            tagsSql,
            new { TenantId = tenantId },
            cancellationToken: ct));

        // Categories are checked again after normalization because the comparison is made on the
        // normalized value. Grouping ignores case, and the first spelling seen becomes the key.
        // Ties on count are ordered alphabetically, so the result is stable. For example, counts
        // food=3, Rent=3, fuel=1 with topCategories 2 give food, Rent.
        var topCategoryRows = recentRows
            .Select(r => BankMovementClassificationCategories.NormalizeCategory(r.Category))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Where(c => !string.Equals(c, "uncategorized", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Category = g.Key,
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .Take(topCategories)
            .Select(x => x.Category)
            .ToList();

        // Tags are normalized and then counted case-insensitively across all rows. Higher counts
        // come first, ties break alphabetically, and only topTags are kept. A tag repeated within
        // one line counts once per occurrence.
        var topTagRows = tagRows
            .SelectMany(r => ParseTags(r.TagsJson))
            .Select(t => BankMovementClassificationCategories.NormalizeTag(t))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Tag = g.Key,
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Tag, StringComparer.OrdinalIgnoreCase)
            .Take(topTags)
            .Select(x => x.Tag)
            .ToList();

        // Examples keep the recency order and include every recent row, even when its category or
        // tags normalize to null.
        var examples = recentRows
            .Select(r => new BankStatementAutoClassificationExample
            {
                Description = r.Description,
                Origin = r.Origin,
                MovType = r.MovType,
                Category = NormalizeExampleCategory(r.Category),
                TagsJson = NormalizeTagJsonArray(r.TagsJson)
            })
            .ToList();

        return new BankStatementAutoClassificationContext
        {
            TopCategories = topCategoryRows,
            TopTags = topTagRows,
            RecentExamples = examples
        };
    }
}
