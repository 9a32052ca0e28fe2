/*
 * Data shapes for exporting documents in batches. A batch row holds the tenant, the requester, a
 * status string, item counts, and the produced artifact's key, SHA-256 hash, size and expiry. Item
 * rows point back to their batch through BatchId and are ordered by Position. The two records
 * carry the outcome of a request and a progress view with Completed and Total counts.
 */
namespace PririVel.Domain.Exports;

public sealed class DocumentExportBatch
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string RequestedByTenantId { get; set; } = string.Empty;
    public string RequestedByUserId { get; set; } = string.Empty;
    /// <summary>
    /// A new batch starts as "preparing". Status is a free string rather than an enum.
    /// </summary>
    public string Status { get; set; } = "preparing";
    public string SelectionMode { get; set; } = "selected_documents";
    public int ItemCount { get; set; }
    public int IncludedCount { get; set; }
    public string? ArtifactKey { get; set; }
    public string? ArtifactSha256 { get; set; }
    public long? ArtifactSizeBytes { get; set; }
    public string? ErrorCode { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? ReadyUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
}

public sealed class DocumentExportItem
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    public Guid DocumentFileId { get; set; }
    public string EntryName { get; set; } = string.Empty;
    public string SourceRelativePath { get; set; } = string.Empty;
    public int Position { get; set; }
    public string Status { get; set; } = "included";
}

public sealed record DocumentExportRequestResult(
    DocumentExportRequestStatus Status,
    Guid? ExportId = null);

public sealed record DocumentExportStatusView(
    Guid ExportId,
    string Status,
    int Completed,
    int Total,
    string? ErrorCode,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc);
