/*
 * Unlinks and deletes bank statement lines for one tenant and import, and turns flat database rows
 * into BankStatementImport and BankStatementLine objects. Each write command goes through the unit
 * of work's connection and current transaction, so it commits or rolls back with the rest of that
 * unit, and returns the number of rows it touched. The Map methods copy columns one to one. They
 * turn raw status text into enums and put defaults in place of blank values. ParseTags,
 * NormalizeTagJsonArray and NormalizeExampleCategory clean tag JSON and category text into a
 * normalized form, or return null or empty when nothing is left.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Supplies both the connection and the transaction; each command in this class passes both, so
    /// its statement runs inside whatever transaction the unit of work has open.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// The repository opens and disposes no connection here; it only borrows the one the unit of
    /// work holds.
    /// </summary>
    public BankStatementImportRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Nulls the financial transaction link on every line of one import and stamps updated_utc;
    /// lines are kept, not deleted. Returns the count of matched lines, which is 0 when the import
    /// has no lines or the tenant and import do not match.
    /// </summary>
    public async Task<int> ClearFinancialTransactionIdsAsync(
        string tenantId,
        Guid importId,
        CancellationToken ct)
    {
        // Filtering on tenant_id as well as import_id means an import id from another tenant
        // matches no rows, so nothing is changed.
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
    /// Single-line form of the unlink: only the line matching tenant, import and line id loses its
    /// financial transaction link. A result of 0 tells the caller that no such line exists under
    /// that import and tenant. The financial transaction row itself is not touched by this
    /// statement.
    /// </summary>
    public async Task<int> ClearLineFinancialTransactionAsync(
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
    /// Hard-deletes one line, and only when tenant, import and line id all match; 0 means nothing
    /// was removed. The statement touches only bank_statement_lines, so counters stored on the
    /// import, such as TotalLines, are not adjusted here.
    /// </summary>
    public async Task<int> DeleteLineAsync(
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

    /// <summary>
    /// Builds the domain import from a row, changing only two values: status text goes through
    /// TryParse, and StatementKind becomes "unknown" when it is null, empty or whitespace. For
    /// example, a StatementKind of "  " maps to "unknown". Enum.TryParse also accepts numeric text,
    /// so a stored "9" parses even when no status member has that value; it does not fall back to
    /// pending.
    /// </summary>
    private static BankStatementImport Map(BankStatementImportRow row)
    {
        // Unknown stored statuses never throw: the legacy text "partial" and any other unparsable
        // value read as pending. Matching is case-insensitive, so text
        // written by status.ToString() parses back.
        var status = Enum.TryParse<BankStatementImportStatus>(row.StatusRaw, ignoreCase: true, out var parsedStatus)
                     ? parsedStatus
                     : BankStatementImportStatus.pending;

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

    /// <summary>
    /// Dapper target for import queries: it fills properties whose names match result columns, so a
    /// column alias must match a property name to be read. Status arrives as raw text in StatusRaw
    /// and is converted only in Map.
    /// </summary>
    private sealed class BankStatementImportRow
    {
        public Guid Id { get; set; }

        public string TenantId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;

        public string SourceType { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;

        public string? OriginalFileName { get; set; }
        /// <summary>
        /// This initializer applies only when Dapper never assigns the property; it is not a
        /// conversion of stored values.
        /// </summary>
        public string Currency { get; set; } = "EUR";

        public string? StatementKind { get; set; }
        public decimal? StatementConfidence { get; set; }

        public string? AiModel { get; set; }
        public string? PromptVersion { get; set; }

        public string? AccountExternalRefHint { get; set; }

        public string? RawJson { get; set; }

        /// <summary>
        /// Kept as text so an unknown stored value can fall back to a default in Map instead of
        /// failing the whole read.
        /// </summary>
        public string StatusRaw { get; set; } = string.Empty;
        public int TotalLines { get; set; }
        public int ProcessedLines { get; set; }
        public int FailedLines { get; set; }
        public int DiscardedLines { get; set; }

        public string? ErrorMessage { get; set; }

        public DateTimeOffset? ImportedUtc { get; set; }
        public DateTimeOffset? CompletedUtc { get; set; }

        /// <summary>
        /// Period bounds are DateTime without an offset, unlike the DateTimeOffset timestamps, so
        /// they carry no time zone.
        /// </summary>
        public DateTime? StatementPeriodStartDate { get; set; }
        public DateTime? StatementPeriodEndDate { get; set; }

        public DateTimeOffset? LedgerDeletedUtc { get; set; }
        public string? LedgerDeletedByUserId { get; set; }
        public string? LedgerDeletedReason { get; set; }

        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
    }

        /// <summary>
        /// Builds the domain line from a row, copying columns straight across except for three enum
        /// parses and the reprocess status.
        /// </summary>
        private static BankStatementLine Map(BankStatementLineRow row)
    {

        // Unparsable line statuses fall back to processed, review status falls back to
        // pending_review, and duplicate status falls back to Unique. Parsing ignores case.
        var status = Enum.TryParse<BankStatementLineStatus>(row.StatusRaw, ignoreCase: true, out var parsedStatus)
                 ? parsedStatus
                 : BankStatementLineStatus.processed;

        // As with the import status, numeric text such as "5" parses even when no member has that
        // value, so the fallback only catches non-numeric unknown text.
        var reviewStatus = Enum.TryParse<BankStatementLineReviewStatus>(row.ReviewStatusRaw, ignoreCase: true, out var parsedReviewStatus)
                   ? parsedReviewStatus
                   : BankStatementLineReviewStatus.pending_review;

        var duplicateStatus = Enum.TryParse<BankStatementDuplicateStatus>(row.DuplicateStatusRaw, ignoreCase: true, out var parsedDuplicateStatus)
                      ? parsedDuplicateStatus
                      : BankStatementDuplicateStatus.Unique;

        // ReprocessStatus stays a string instead of an enum; a null, empty or whitespace value
        // becomes "idle", matching the row's own initializer.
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

    /// <summary>
    /// Dapper target for line queries. The three status columns are read as raw strings so that Map
    /// controls the fallbacks.
    /// </summary>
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
        /// <summary>
        /// Defaulting to Unique's own name means an unassigned property parses back to Unique, the
        /// same value Map's fallback gives.
        /// </summary>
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

        /// <summary>
        /// Same "idle" that Map substitutes for blank text, so an unassigned and a blank reprocess
        /// status read alike.
        /// </summary>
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
        /// Reads a tag list from JSON and accepts two element forms: plain strings, and objects
        /// carrying a string "value" or, failing that, a string "key". Each kept tag is trimmed.
        /// Blank tags, numbers and other kinds are skipped. For example, ["a", {"value":" b "},
        /// {"key":"c"}, 5] gives a, b, c. A non-array root gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> ParseTags(string? tagsJson)
    {
        if (string.IsNullOrWhiteSpace(tagsJson))
            return Array.Empty<string>();

        // Malformed JSON makes JsonDocument.Parse throw; the bare catch turns that, or any other
        // failure while reading, into an empty list.
        try
        {
            using var doc = JsonDocument.Parse(tagsJson);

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

                    // Skipping to the next element here keeps a string element from also being
                    // checked as an object.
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

                        // Because this continue sits inside the "value" branch, an object whose
                        // "value" is a blank string adds nothing and does not fall back to "key":
                        // {"value":" ","key":"x"} yields no tag.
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

            // Tags keep their array order, and duplicates are not removed.
            return tags;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Flat row holding a line's text fields with a category and tags JSON, both still in raw,
    /// unnormalized form.
    /// </summary>
    private sealed class ClassificationContextRow
    {
        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? MovType { get; set; }
        public string? Category { get; set; }
        public string? TagsJson { get; set; }
    }

    /// <summary>
    /// Passes the category through NormalizeCategory, then maps a blank result or "uncategorized"
    /// in any letter case to null. For example, "Uncategorized" returns null, and any other
    /// non-blank result is returned as normalized.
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
    /// Parses tags with ParseTags, filters them through FilterAllowedTags and serializes the
    /// survivors back to a JSON array. Null, blank or malformed input parses to an empty list and
    /// so returns null.
    /// </summary>
    private static string? NormalizeTagJsonArray(string? tagsJson)
    {
        var tags = BankMovementClassificationCategories.FilterAllowedTags(ParseTags(tagsJson));

        // Returns null rather than "[]", so an empty tag set is represented as absent, not as an
        // empty array.
        if (tags.Count == 0)
            return null;

        return JsonSerializer.Serialize(tags);
    }
}
