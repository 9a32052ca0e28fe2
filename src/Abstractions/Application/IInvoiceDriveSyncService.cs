/*
 * Queues a Drive sync for one invoice, scoped by tenant and user, and returns a sync result.
 */
using PririVel.Domain.Drive;

namespace PririVel.Abstractions.Application
{
    public interface IInvoiceDriveSyncService
    {
        Task<InvoiceDriveSyncResult> QueueAsync(
            string tenantId,
            string userId,
            Guid invoiceId,
            CancellationToken ct);
    }
}
