/*
 * Declares the storage contract for bank statement imports and their lines. It covers finding and
 * paging imports, inserting and upserting lines, and editing line review, classification and
 * account data. It also covers linking lines to financial transactions and running a per-line
 * reprocess cycle. Every member takes a tenantId except three: InsertImportAsync and
 * InsertLineAsync take a whole entity, and TryClaimNextPendingReprocessAsync takes only a token.
 * Most single-line members address a line by import id and line id together, so a line id alone is
 * not enough for them.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Persistence;

public interface IBankStatementImportRepository
{
    /// <summary>
    /// The result is nullable, so a caller must handle the case where no import is stored for the
    /// source type and source id pair.
    /// </summary>
    Task<BankStatementImport?> GetBySourceAsync(string tenantId, string sourceType, string sourceId, CancellationToken ct);
    Task<BankStatementImport?> GetByIdAsync(string tenantId, Guid importId, CancellationToken ct);
    /// <summary>
    /// Pages by page number and pageSize, and status is optional.
    /// </summary>
    Task<IReadOnlyList<BankStatementImport>> ListByTenantAsync(
        string tenantId,
        int page,
        int pageSize,
        BankStatementImportStatus? status,
        CancellationToken ct);
    /// <summary>
    /// Status and review status are separate optional filters on the lines of one import.
    /// </summary>
    Task<IReadOnlyList<BankStatementLine>> ListLinesByImportAsync(
        string tenantId,
        Guid importId,
        int page,
        int pageSize,
        BankStatementLineStatus? status,
        BankStatementLineReviewStatus? reviewStatus,
        CancellationToken ct);
    /// <summary>
    /// Returns suggested description strings for the tenant with an optional query and a cap of
    /// limit. The origin member below has the same shape.
    /// </summary>
    Task<IReadOnlyList<string>> ListLineDescriptionSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct);
    Task<IReadOnlyList<string>> ListLineOriginSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct);
    /// <summary>
    /// Returns a list rather than a map, so callers match rows back to lineIds themselves.
    /// </summary>
    Task<IReadOnlyList<BankStatementLine>> GetLinesByIdsAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<Guid> lineIds,
        CancellationToken ct);
    /// <summary>
    /// Unlike the other list members, this one pages by position instead of page number.
    /// cursorCreatedUtc and cursorLineId are passed together, both nullable, alongside pageSize,
    /// inside the fromUtc to toUtc window.
    /// </summary>
    Task<IReadOnlyList<BankStatementLine>> ListBackfillCandidatesAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        DateTimeOffset? cursorCreatedUtc,
        Guid? cursorLineId,
        int pageSize,
        CancellationToken ct);
    /// <summary>
    /// The size of the classification context is set by recentLimit, topCategories and topTags.
    /// </summary>
    Task<BankStatementAutoClassificationContext> GetAutoClassificationContextAsync(
        string tenantId,
        int recentLimit,
        int topCategories,
        int topTags,
        CancellationToken ct);
    /// <summary>
    /// Sets a single review status on many lines of one import in one call.
    /// </summary>
    Task<int> UpdateLineReviewStatusAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<Guid> lineIds,
        BankStatementLineReviewStatus reviewStatus,
        CancellationToken ct);
    /// <summary>
    /// Tags travel as a JSON string, not as a list.
    /// </summary>
    Task<int> UpdateManualClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? tagsJson,
        CancellationToken ct);
    /// <summary>
    /// Writes nature, confidence, source and version for one line, separately from the category and
    /// tags written by UpdateManualClassificationAsync.
    /// </summary>
    Task<int> UpdateManualClassificationOutcomeAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct);
    /// <summary>
    /// Writes category together with the same outcome fields in one call, but takes no tags.
    /// </summary>
    Task<int> UpdateBackfillClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct);
    /// <summary>
    /// This member sets a line's financial transaction id, and ClearLineFinancialTransactionAsync
    /// removes it. ClearFinancialTransactionIdsAsync clears it for a whole import.
    /// </summary>
    Task<int> LinkLineToFinancialTransactionAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        Guid financialTransactionId,
        CancellationToken ct);
    Task<int> ClearLineFinancialTransactionAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct);
    /// <summary>
    /// Needs the import id as well as the line id, unlike GetLineByIdAsync.
    /// </summary>
    Task<BankStatementLine?> GetLineForUpdateAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct);
    Task<BankStatementLine?> GetLineByIdAsync(
        string tenantId,
        Guid lineId,
        CancellationToken ct);
    Task<BankStatementLine?> GetLineByImportLineNoAsync(
        string tenantId,
        Guid importId,
        int lineNo,
        CancellationToken ct);
    Task<BankStatementLine?> GetPostedLineBySourceSignatureAsync(
        string tenantId,
        string sourceSignature,
        CancellationToken ct);
    /// <summary>
    /// Takes four movement keys at once and yields at most one nullable financial transaction id.
    /// </summary>
    Task<Guid?> GetLinkedFinancialTransactionIdByMovementKeysAsync(
        string tenantId,
        string movementKey,
        string strongMovementKey,
        string fallbackMovementKey,
        string weakSimilarityKey,
        CancellationToken ct);
    Task<int> UpdateLineFinancialAccountExternalRefAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? financialAccountExternalRef,
        CancellationToken ct);
    /// <summary>
    /// Every field to overwrite is nullable, and tags again travel as a JSON string.
    /// </summary>
    Task<int> UpdateLineForReprocessAsync(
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
        CancellationToken ct);
    /// <summary>
    /// Records the requesting user when a line is marked pending.
    /// </summary>
    Task<int> MarkLineReprocessPendingAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? requestedByUserId,
        CancellationToken ct);
    /// <summary>
    /// Takes no tenant or import. The tenant, import and line ids needed by the processing,
    /// completed and failed marks must therefore be read from the returned line.
    /// </summary>
    Task<BankStatementLine?> TryClaimNextPendingReprocessAsync(CancellationToken ct);
    /// <summary>
    /// The processing, completed and failed marks share one signature, and phase and message are
    /// optional text.
    /// </summary>
    Task<int> MarkLineReprocessProcessingAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? phase,
        string? message,
        CancellationToken ct);
    Task<int> MarkLineReprocessCompletedAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? phase,
        string? message,
        CancellationToken ct);
    Task<int> MarkLineReprocessFailedAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? phase,
        string? message,
        CancellationToken ct);
    Task<int> UpdateImportAccountExternalRefHintAsync(
        string tenantId,
        Guid importId,
        string? accountExternalRefHint,
        CancellationToken ct);
    Task<int> GetNextLineNoAsync(string tenantId, Guid importId, CancellationToken ct);
    /// <summary>
    /// Takes a fully built line and returns a nullable line, whereas InsertImportAsync returns a
    /// non-nullable import.
    /// </summary>
    Task<BankStatementLine?> InsertLineAsync(BankStatementLine line, CancellationToken ct);
    /// <summary>
    /// Rebinds the statement movement entries of a whole import to one financial account. The
    /// single-line variant below needs no import id.
    /// </summary>
    Task<int> RebindStatementMovementEntriesAccountAsync(
        string tenantId,
        Guid importId,
        Guid financialAccountId,
        CancellationToken ct);
    Task<int> RebindStatementMovementEntryAccountAsync(
        string tenantId,
        Guid lineId,
        Guid financialAccountId,
        CancellationToken ct);
    Task<int> DeleteLineAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct);
    Task<int> ClearFinancialTransactionIdsAsync(string tenantId, Guid importId, CancellationToken ct);
    /// <summary>
    /// The caller supplies deletedUtc explicitly, together with an optional user and reason.
    /// </summary>
    Task<int> MarkLedgerDeletedAsync(
        string tenantId,
        Guid importId,
        string? deletedByUserId,
        string? deletedReason,
        DateTimeOffset deletedUtc,
        CancellationToken ct);
    /// <summary>
    /// Takes only the tenant and import id, so the summary is derived from data already stored.
    /// </summary>
    Task<int> RefreshImportSummaryAsync(string tenantId, Guid importId, CancellationToken ct);
    Task<BankStatementImport> InsertImportAsync(BankStatementImport import, CancellationToken ct);
    Task<IReadOnlyList<BankStatementLine>> UpsertLinesAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<BankStatementLine> lines,
        CancellationToken ct);
    /// <summary>
    /// The three line counters are supplied by the caller, not counted here. They are written
    /// together with the status, an optional error message and an optional completion time.
    /// </summary>
    Task<BankStatementImport?> UpdateImportStatusAsync(
        string tenantId,
        Guid importId,
        BankStatementImportStatus status,
        int totalLines,
        int processedLines,
        int failedLines,
        string? errorMessage,
        DateTimeOffset? completedUtc,
        CancellationToken ct);

    /// <summary>
    /// The Try name and nullable result mean a caller must handle not receiving the import when
    /// claiming it for workerId.
    /// </summary>
    Task<BankStatementImport?> TryClaimForPostingAsync(
        string tenantId,
        Guid importId,
        string workerId,
        CancellationToken ct);
}
