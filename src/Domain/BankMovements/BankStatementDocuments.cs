/*
 * Mutable records for one statement import and its individual lines. A line points to its import
 * through ImportId and may point to a financial transaction. Duplicate detection, exclusion from
 * analytics, AI classification and reprocessing each have their own group of fields. Tenant,
 * currency and the counters are plain values that these classes do not keep consistent with each
 * other.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementImport
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string? OriginalFileName { get; set; }
    /// <summary>
    /// Defaults to EUR on its own terms; each line has a separate Currency field with the same
    /// default.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public string StatementKind { get; set; } = "unknown";
    public decimal? StatementConfidence { get; set; }
    public string? AiModel { get; set; }
    public string? PromptVersion { get; set; }
    public string? RawJson { get; set; }
    /// <summary>
    /// A new import starts as pending.
    /// </summary>
    public BankStatementImportStatus Status { get; set; } = BankStatementImportStatus.pending;
    /// <summary>
    /// The counters start at zero, and nothing here checks that processed, failed and discarded
    /// lines add up to TotalLines.
    /// </summary>
    public int TotalLines { get; set; }
    public int ProcessedLines { get; set; }
    public int FailedLines { get; set; }
    public int DiscardedLines { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? ImportedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public DateTime? StatementPeriodStartDate { get; set; }
    public DateTime? StatementPeriodEndDate { get; set; }
    public string? AccountExternalRefHint { get; set; }
    /// <summary>
    /// Plain fields that describe a posting run; the class never sets them itself.
    /// </summary>
    public DateTimeOffset? PostingStartedUtc { get; set; }
    public string? PostingLockedBy { get; set; }
    public int PostingAttemptCount { get; set; }
    public DateTimeOffset? LedgerDeletedUtc { get; set; }
    public string? LedgerDeletedByUserId { get; set; }
    public string? LedgerDeletedReason { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}

public sealed class BankStatementLine
{
    public Guid? Id { get; set; }
    /// <summary>
    /// A non-nullable Guid, so every line carries an import reference, which is Guid.Empty if it is
    /// never assigned.
    /// </summary>
    public Guid ImportId { get; set; }
    /// <summary>
    /// Stored on every line; this class does not tie it to the import's TenantId.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public Guid? FinancialTransactionId { get; set; }
    public string? FinancialAccountExternalRef { get; set; }
    /// <summary>
    /// LineNo is required while SourceLineNo is nullable, so the two can differ or the source
    /// number can be missing.
    /// </summary>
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
    public string Currency { get; set; } = "EUR";
    public decimal? AccountBalance { get; set; }
    public string? RawJson { get; set; }
    /// <summary>
    /// Lines default to pending review and pending processing.
    /// </summary>
    public BankStatementLineReviewStatus ReviewStatus { get; set; } = BankStatementLineReviewStatus.pending_review;
    public BankStatementLineStatus Status { get; set; } = BankStatementLineStatus.pending;
    /// <summary>
    /// A line reads as Unique until deduplication records a match.
    /// </summary>
    public BankStatementDuplicateStatus DuplicateStatus { get; set; } = BankStatementDuplicateStatus.Unique;
    public Guid? DuplicateOfLineId { get; set; }
    public decimal? DuplicateScore { get; set; }
    public string? DuplicateReason { get; set; }
    public string? StrongMovementKey { get; set; }
    public string? FallbackMovementKey { get; set; }
    public string? WeakSimilarityKey { get; set; }
    /// <summary>
    /// A plain bool that is false by default; the reason, time and user fields next to it are all
    /// optional.
    /// </summary>
    public bool ExcludedFromAnalytics { get; set; }
    public string? ExcludedReason { get; set; }
    public DateTimeOffset? ExcludedUtc { get; set; }
    public string? ExcludedByUserId { get; set; }
    /// <summary>
    /// AI tags are held as a JSON string, whereas the alias rule's SuggestedTags is a string array.
    /// </summary>
    public string? AiTagsJson { get; set; }
    public string? AiCategory { get; set; }
    public string? AiNature { get; set; }
    public decimal? AiConfidence { get; set; }
    public string? ClassificationSource { get; set; }
    public string? ClassificationVersion { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Reprocess status is a string that defaults to "idle", not an enum like Status.
    /// </summary>
    public string ReprocessStatus { get; set; } = "idle";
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
