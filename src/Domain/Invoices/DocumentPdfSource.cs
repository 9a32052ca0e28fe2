using System;

namespace PririVel.Domain.Invoices
{
    /// <summary>
    /// Everything needed to resolve a document's PDF for delivery: the
    /// persisted artifact (path / status / attempts) plus the owning
    /// <c>UserId</c>.
    /// </summary>
    public sealed record DocumentPdfSource(
        Guid DocumentFileId,
        string TenantId,
        string UserId,
        string FileLocalPath,
        string DeliveryPdfStatus,
        string DeliveryPdfPath,
        int DeliveryPdfAttempts);
}
