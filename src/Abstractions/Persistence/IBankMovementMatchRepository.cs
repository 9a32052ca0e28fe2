/*
 * Declares tenant-scoped storage for links between a bank movement line and an invoice file:
 * finding the active link from either side, saving a link, and marking a movement's active link
 * removed.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IBankMovementMatchRepository
{
    Task<BankMovementMatch?> GetActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        CancellationToken ct);

    Task<BankMovementMatch?> GetActiveByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct);

    Task<BankMovementMatch> UpsertAsync(
        BankMovementMatch match,
        CancellationToken ct);

    Task<bool> RemoveActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        string updatedByUserId,
        CancellationToken ct);
}
