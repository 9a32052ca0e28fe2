using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Exports;

/// <summary>
/// Keeps document-export storage honest: a ready batch that can no
/// longer be downloaded closes as failed, an artifact past its retention window is deleted.
/// Reconciliation runs before expiry so a dead-lettered prepare job cannot strand a batch.
/// </summary>
public sealed class DocumentExportMaintenanceService : IJobMaintenanceTask
{
    private readonly IDocumentExportRepository _exports;
    private readonly IExportArtifactStorage _storage;

    public DocumentExportMaintenanceService(
        IDocumentExportRepository exports,
        IExportArtifactStorage storage)
    {
        _exports = exports;
        _storage = storage;
    }

    public string Name => "document_exports";

    async Task<int> IJobMaintenanceTask.RunAsync(CancellationToken cancellationToken)
    {
        var (failed, expired) = await RunAsync(cancellationToken);
        return failed + expired;
    }

    public async Task<(int FailedBatches, int ExpiredBatches)> RunAsync(CancellationToken ct)
    {
        // Runs first so batches whose jobs ended in failure get closed and their files removed
        // before the expiry pass.
        var failed = await _exports.FailBatchesOfFailedJobsAsync(ct);
        foreach (var batch in failed)
            await _storage.DeleteArtifactPrefixAsync(DocumentExportStorageKeys.BatchPrefix(batch.TenantId, batch.Id), ct);

        // At most 100 expired batches per run; a larger backlog drains over several runs.
        var expired = await _exports.ListExpiredReadyAsync(100, ct);
        foreach (var batch in expired)
        {
            // Files are deleted before the batch is marked expired, so a storage error leaves the
            // batch listed for the next run.
            await _storage.DeleteArtifactPrefixAsync(DocumentExportStorageKeys.BatchPrefix(batch.TenantId, batch.Id), ct);
            await _exports.MarkExpiredAsync(batch.Id, ct);
        }
        return (failed.Count, expired.Count);
    }
}
