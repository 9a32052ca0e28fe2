using System;

namespace PririVel.Domain.Drive;

/// <summary>
/// A file read whole from Drive or over HTTP; CreatedUtc is null when the source gives no time.
/// </summary>
public sealed record DriveDownloadedFile(
    string FileId,
    string FileName,
    string MimeType,
    DateTime? CreatedUtc,
    byte[] Content);

/// <summary>
/// An already mirrored Drive file and the folder it was placed in.
/// </summary>
public sealed record DriveMirrorLink(string DriveFileId, string? TargetFolderId);

/// <summary>
/// One queued upload mirror with what is needed to copy it: the stored file (the delivery PDF when
/// it is ready), the target month, the user's Drive root and the document fields used for its name.
/// </summary>
public sealed class UploadDriveMirrorWorkItem
{
    public Guid MirrorId { get; set; }
    public Guid DocumentFileId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? ExternalFileId { get; set; }
    public int TargetYear { get; set; }
    public int TargetMonth { get; set; }
    public string? RootFolderId { get; set; }
    public string? RootFolderName { get; set; }
    public string? FileUrl { get; set; }
    public string? FileLocalPath { get; set; }
    public string? FileName { get; set; }
    public string? ContentSha256 { get; set; }
    public DateTime? IssueDate { get; set; }
    public string? DocType { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierNif { get; set; }
    public string? InvoiceNumber { get; set; }
    public decimal? TotalAmount { get; set; }
    public bool IsDeliveryPdf { get; set; }
}
