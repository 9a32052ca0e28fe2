/*
 * Declares the invoice ingestion contract, keyed by tenant, user and drive file id. Detected files
 * are upserted, and each processing attempt passes a gate bounded by a maximum attempt count and a
 * staleness window in minutes. The extraction, the lines and the persisted mark are saved in
 * separate calls, and duplicates are sought by content hash or by invoice fields. Two members
 * carry default bodies that delegate to other members of this interface.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IInvoiceRepository
{
    Task<DateTime?> GetLastSeenUtcAsync(string tenantId, string userId, CancellationToken ct);
    Task<IReadOnlyList<InvoiceReprocessable>> ListReprocessableAsync(int batchSize, InvoiceFileSource? source, CancellationToken ct);
    Task<Guid> UpsertDetectedAsync(InvoiceFile record, CancellationToken ct);
    Task UpdateStatusAsync(string tenantId, string userId, string driveFileId, InvoiceFileStatus status, string? errorMessage, CancellationToken ct);
    Task UpdateDriveFolderAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string driveFolderId,
        CancellationToken ct);
    Task SaveExtractionAsync(string tenantId, string userId, string driveFileId, InvoiceFile normalized, CancellationToken ct);
    Task SaveLinesAsync(string tenantId, string userId, string driveFileId, IReadOnlyList<InvoiceLine> lines, CancellationToken ct);
    Task MarkPersistedAsync(string tenantId, string userId, string driveFileId, CancellationToken ct);
    Task<InvoiceFileStatusCheck?> GetStatusByDriveFileIdAsync(string tenantId, string userId, string driveFileId, CancellationToken ct);
    /// <summary>
    /// maxAttempts and staleMinutes are the limits the gate is evaluated against, and the
    /// InvoiceAttemptGate result carries the outcome back to the caller.
    /// </summary>
    Task<InvoiceAttemptGate> TryBeginAttemptAsync(string tenantId, string userId, string driveFileId, string initialFileName, int maxAttempts, int staleMinutes, CancellationToken ct);
    Task<InvoiceFile?> FindByContentHashAsync(string tenantId, string userId, string contentSha256, CancellationToken ct);

    Task<InvoiceFile?> FindSemanticDuplicateAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string? invoiceNumber,
        string? supplierNif,
        string? supplierName,
        decimal? totalAmount,
        DateTime? issueDate,
        CancellationToken ct);

    /// <summary>
    /// The default reuses UpdateStatusAsync, which sets the file back to detected and passes
    /// errorMessage through unchanged, null included.
    /// </summary>
    Task ReleaseAttemptAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string? errorMessage,
        CancellationToken ct)
        => UpdateStatusAsync(tenantId, userId, driveFileId, InvoiceFileStatus.detected, errorMessage, ct);

    /// <summary>
    /// Without an override, the atcud argument is dropped and the search runs through the overload
    /// without atcud, so atcud has no effect on the result.
    /// </summary>
    Task<InvoiceFile?> FindSemanticDuplicateAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string? invoiceNumber,
        string? atcud,
        string? supplierNif,
        string? supplierName,
        decimal? totalAmount,
        DateTime? issueDate,
        CancellationToken ct)
        => FindSemanticDuplicateAsync(
            tenantId, userId, driveFileId, invoiceNumber, supplierNif, supplierName,
            totalAmount, issueDate, ct);
}
