namespace PririVel.Domain.Invoices;

/// <summary>
/// A document waiting to be processed, with where its file can be read from: Drive for a
/// Drive-sourced file, the stored local path or URL for an upload. Source is the stored source
/// label ("drive", "upload").
/// </summary>
public sealed class InvoiceReprocessable
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DriveFileId { get; set; } = string.Empty;
    public string? TenantNif { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? FileUrl { get; set; }
    public string? FileLocalPath { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;

    /// <summary>Read from Drive, so its processing needs the user's Drive client.</summary>
    public bool IsDriveSource => string.Equals(Source, nameof(InvoiceFileSource.drive), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Where one processing run left the document: persisted, back to detected for a retry, failed
/// for good, or untouched because the attempt gate refused it (Gate then says why).
/// </summary>
public sealed record InvoiceProcessResult(
    InvoiceFileStatus? Status,
    Guid? InvoiceFileId = null,
    string? ErrorMessage = null,
    InvoiceAttemptGateStatus Gate = InvoiceAttemptGateStatus.CanProcess);
