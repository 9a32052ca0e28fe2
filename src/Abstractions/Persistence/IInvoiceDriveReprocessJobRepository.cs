/*
 * Declares the worker-side job lifecycle. Pending jobs are listed in batches and begun by id. Each
 * job is then completed with five counters or failed with an error.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IInvoiceDriveReprocessJobRepository
{
    Task<IReadOnlyList<InvoiceDriveReprocessJob>> ListPendingAsync(
        int batchSize,
        CancellationToken ct);

    /// <summary>
    /// Returns a nullable job, so a listed job is not necessarily one the caller gets to run.
    /// </summary>
    Task<InvoiceDriveReprocessJob?> TryBeginAsync(
        Guid jobId,
        CancellationToken ct);

    Task CompleteAsync(
        Guid jobId,
        int foundTotal,
        int newCandidates,
        int processedOk,
        int processedFail,
        int skippedTerminal,
        CancellationToken ct);

    Task FailAsync(
        Guid jobId,
        string error,
        CancellationToken ct);
}
