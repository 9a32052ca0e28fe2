/*
 * Reprocessing of an import line runs as a queue: QueueAsync enqueues a request,
 * ProcessNextPendingAsync takes pending work, and GetStatusAsync reads progress by tenant, import
 * and line.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementLineReprocessService
    {
        Task<BankStatementLineReprocessResult> QueueAsync(
            BankStatementLineReprocessRequest request,
            CancellationToken ct);

        Task<bool> ProcessNextPendingAsync(CancellationToken ct);

        Task<BankStatementLineReprocessStatusResult> GetStatusAsync(
            string tenantId,
            Guid importId,
            Guid lineId,
            CancellationToken ct);
    }
}
