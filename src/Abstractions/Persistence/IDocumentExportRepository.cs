/*
 * Declares the storage contract for document export batches. It covers reading the export sources
 * for a set of document ids, creating a batch with its items under an optional request key, and
 * reading a batch, its items and its status. A batch is finished by publishing an artifact or
 * failing it, and both calls carry a job id and a lease token. Further members fail the batches of
 * failed jobs, list expired ready batches and mark a batch expired. The firm/client queries at the
 * end throw NotSupportedException unless an implementation overrides them.
 */
using PririVel.Domain.Exports;

namespace PririVel.Abstractions.Persistence;

public interface IDocumentExportRepository
{
    Task<IReadOnlyList<DocumentExportSource>> ListSourcesAsync(string tenantId, IReadOnlyCollection<Guid> documentFileIds, CancellationToken ct);
    /// <summary>
    /// Returns the batch id together with a Created flag, so the caller can tell whether this call
    /// inserted the batch; requestKey may be null.
    /// </summary>
    Task<(Guid BatchId, bool Created)> CreateBatchAsync(DocumentExportBatch batch, IReadOnlyList<DocumentExportItem> items, string? requestKey, CancellationToken ct);
    Task<DocumentExportBatch?> GetBatchAsync(Guid batchId, string tenantId, CancellationToken ct);
    Task<IReadOnlyList<DocumentExportItem>> ListItemsAsync(Guid batchId, CancellationToken ct);
    Task<DocumentExportStatusView?> GetStatusAsync(Guid batchId, string tenantId, string requestedByUserId, CancellationToken ct);

    /// <summary>
    /// Publishing and failing both take the job id and lease token and return a bool, so the caller
    /// learns whether its write took effect instead of getting an exception.
    /// </summary>
    Task<bool> TryPublishAsync(
        Guid batchId,
        Guid jobId,
        Guid leaseToken,
        string artifactKey,
        string sha256,
        long sizeBytes,
        IReadOnlyCollection<Guid> unavailableItemIds,
        DateTimeOffset expiresUtc,
        CancellationToken ct);

    Task<bool> TryFailAsync(Guid batchId, Guid jobId, Guid leaseToken, string errorCode, CancellationToken ct);
    Task<IReadOnlyList<DocumentExportBatch>> FailBatchesOfFailedJobsAsync(CancellationToken ct);
    Task<IReadOnlyList<DocumentExportBatch>> ListExpiredReadyAsync(int limit, CancellationToken ct);
    Task MarkExpiredAsync(Guid batchId, CancellationToken ct);

    /// <summary>
    /// This member and the four after it scope by a firm tenant and a client tenant rather than one
    /// tenant id, and their default bodies throw NotSupportedException, so each must be overridden
    /// before it is called.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, DocumentExportState>> ListStatesAsync(
        string firmTenantId,
        string clientTenantId,
        IReadOnlyCollection<Guid> documentFileIds,
        CancellationToken ct)
        => throw new NotSupportedException();

    Task<DocumentExportSummary> GetSummaryAsync(
        string firmTenantId,
        string clientTenantId,
        IReadOnlyList<string> periods,
        int maxDocumentsPerExport,
        CancellationToken ct)
        => throw new NotSupportedException();

    Task<IReadOnlyList<Guid>> ListNewDocumentIdsAsync(
        string firmTenantId,
        string clientTenantId,
        IReadOnlyList<string> periods,
        int limit,
        CancellationToken ct)
        => throw new NotSupportedException();

    Task<Guid?> FindActiveIncrementalAsync(
        string firmTenantId,
        string clientTenantId,
        CancellationToken ct)
        => throw new NotSupportedException();

    Task<DocumentExportHistoryPage> ListHistoryAsync(
        string firmTenantId,
        string clientTenantId,
        string actorUserId,
        int page,
        int pageSize,
        CancellationToken ct)
        => throw new NotSupportedException();
}
