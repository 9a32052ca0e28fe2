namespace PririVel.Domain.Exports;

/// <summary>
/// Summary of completed and pending records for the document export action.
/// </summary>
public sealed record DocumentExportSummary(
    int NewCount,
    int IncludedCount,
    int UnavailableCount,
    DateTimeOffset? LastExportUtc,
    int MaxDocumentsPerExport
);

/// <summary>
/// One row of the export audit shown to operators.
/// </summary>
public sealed record DocumentExportHistoryItem(
    Guid ExportId,
    string Status,
    string SelectionMode,
    int ItemCount,
    int IncludedCount,
    string RequestedByName,
    bool RequestedByMe,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc,
    string ErrorCode,
    bool CanDownload
);

/// <summary>
/// Paginated export history for the panel.
/// </summary>
public sealed record DocumentExportHistoryPage(
    IReadOnlyList<DocumentExportHistoryItem> Items,
    int Total,
    int Page,
    int PageSize
);

/// <summary>
/// Download envelope resolved for admin or requester access.
/// </summary>
public sealed record DocumentExportDownload(
    DocumentExportDownloadStatus Status,
    Stream? Content = null,
    string? FileName = null,
    long? SizeBytes = null,
    string? Sha256 = null
);

/// <summary>
/// One available fiscal document included or excluded from an export.
/// </summary>
public sealed record DocumentExportSource(
    Guid DocumentFileId,
    string OriginalFileName,
    string FileLocalPath
);
