/*
 * Contract for a queue of bank statement uploads: queueing, picking candidates under batch and
 * attempt limits, claiming one for processing and recording how it ended, plus tenant listings,
 * daily counts and lookups by source, import id or content hash. TryBeginProcessingAsync returns a
 * bool, so a worker must check that result before it works on an upload. Several members have
 * default bodies, so an implementation may leave them out.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Persistence;

public interface IBankStatementUploadRepository
{
    Task<BankStatementUploadFile> EnqueueAsync(
        BankStatementUploadFile upload,
        CancellationToken ct);

    Task<IReadOnlyList<BankStatementUploadFile>> ListProcessCandidatesAsync(
        int batchSize,
        int maxAttempts,
        CancellationToken ct);

    Task<IReadOnlyList<BankStatementUploadFile>> ListActiveByTenantAsync(
        string tenantId,
        int limit,
        CancellationToken ct);

    Task<IReadOnlyList<BankStatementUploadFile>> ListRecentByTenantAsync(
        string tenantId,
        int limit,
        CancellationToken ct);

    /// <summary>
    /// utcDate is a plain DateTime, so the implementation decides where the day boundary falls for
    /// this count.
    /// </summary>
    Task<int> CountCompletedTodayAsync(
        string tenantId,
        DateTime utcDate,
        CancellationToken ct);

    /// <summary>
    /// The default body ignores tenantId and dailyLimit and completes with true, so an
    /// implementation that does not override it never refuses a slot.
    /// </summary>
    async Task<bool> TryReserveDailyImportSlotAsync(
        string tenantId,
        int dailyLimit,
        CancellationToken ct)
    {
        await Task.CompletedTask;
        return true;
    }

    Task<BankStatementUploadFile?> GetLatestCompletedByTenantAndMonthAsync(
        string tenantId,
        int year,
        int month,
        CancellationToken ct);

    Task<BankStatementUploadFile?> GetBySourceAsync(
        string tenantId,
        string sourceType,
        string sourceId,
        CancellationToken ct);

    Task<BankStatementUploadFile?> GetByImportIdAsync(
        string tenantId,
        Guid importId,
        CancellationToken ct);

    /// <summary>
    /// Results come back as a dictionary keyed by import id rather than as a list.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, BankStatementUploadFile>> GetByImportIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> importIds,
        CancellationToken ct);

    Task<BankStatementUploadFile?> GetLatestNonFailedByTenantAndContentSha256Async(
        string tenantId,
        string contentSha256,
        CancellationToken ct);

    /// <summary>Completed import with the same content hash, excluding the given upload (cross-source).</summary>
    Task<BankStatementUploadFile?> GetCompletedByTenantAndContentSha256Async(
        string tenantId,
        string contentSha256,
        Guid? excludeUploadId,
        CancellationToken ct);

    Task<int> UpdateContentSha256Async(
        string tenantId,
        Guid uploadId,
        string contentSha256,
        CancellationToken ct);

    Task<bool> TryBeginProcessingAsync(
        Guid uploadId,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct);

    Task MarkProcessedAsync(
        string tenantId,
        Guid uploadId,
        Guid? importId,
        CancellationToken ct);

    Task MarkDiscardedAsync(
        string tenantId,
        Guid uploadId,
        Guid? importId,
        CancellationToken ct);

    Task MarkFailedAsync(
        string tenantId,
        Guid uploadId,
        string errorMessage,
        CancellationToken ct);

    /// <summary>
    /// The default body does nothing and completes at once.
    /// </summary>
    Task ReleaseAttemptAsync(
        string tenantId,
        Guid uploadId,
        CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>
    /// The default returns a newly constructed BankStatementUploadListPage and ignores page and
    /// pageSize.
    /// </summary>
    Task<BankStatementUploadListPage> ListPagedByTenantAsync(
        string tenantId,
        int page,
        int pageSize,
        CancellationToken ct) =>
        Task.FromResult(new BankStatementUploadListPage());

    /// <summary>
    /// The default returns an empty array whatever ids are passed, unlike the lookups above, which
    /// have no default and must be implemented.
    /// </summary>
    Task<IReadOnlyList<BankStatementUploadFile>> ListByIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<BankStatementUploadFile>>(Array.Empty<BankStatementUploadFile>());
}
