namespace PririVel.Domain.Exports;

/// <summary>
/// Which documents an export considers. Fixed rather than user-designed: the
/// lifecycle of an item is explained in one place instead of per user
/// configuration, and the two notions cannot drift apart.
/// </summary>
public enum DocumentExportFilter
{
    /// <summary>Documents never exported. The accountant's day-to-day case.</summary>
    New = 0,

    /// <summary>Documents already delivered once, for replacement or audit.</summary>
    Included = 1,
}

/// <summary>
/// How the request's documents were chosen. Distinguishes "these exact
/// documents" from "everything that is new now", which are different requests
/// even when they end up pointing at the same rows.
/// </summary>
public static class DocumentExportSelectionMode
{
    /// <summary>
    /// These values differ from the DocumentExportFilter names. NewDocuments is "new_documents",
    /// not "New", so do not derive one from the other.
    /// </summary>
    public const string SelectedDocuments = "selected_documents";
    public const string NewDocuments = "new_documents";
}

/// <summary>
/// The state a document has for ONE tenant's exports, derived from their
/// export history — never stored on the document itself, which is shared by
/// every tenant.
/// </summary>
public enum DocumentExportState
{
    /// <summary>Never delivered before; appears in "new documents".</summary>
    New = 0,

    /// <summary>Delivered at least once already.</summary>
    Included = 1,

    /// <summary>
    /// Still selected, but no longer exportable (detached, or its file is
    /// gone). Never silently dropped — the export snapshots what it found.
    /// </summary>
    Unavailable = 2,
}

/// <summary>
/// Export status is a set of strings, unlike the numeric DocumentExportRequestStatus. The two share
/// no values.
/// </summary>
public static class DocumentExportStatus
{
    public const string Preparing = "preparing";
    public const string Ready = "ready";
    public const string Failed = "failed";
    public const string Expired = "expired";
}

/// <summary>
/// An item is recorded only as included or unavailable, matching DocumentExportState.Included and
/// Unavailable. The state New has no item status.
/// </summary>
public static class DocumentExportItemStatus
{
    public const string Included = "included";
    public const string Unavailable = "unavailable";
}

public enum DocumentExportRequestStatus
{
    /// <summary>Persisted and queued.</summary>
    Created = 0,

    /// <summary>The caller may not request exports for this tenant.</summary>
    NotAuthorized = 1,

    /// <summary>No documents selected, too many, or none left exportable.</summary>
    InvalidSelection = 2,

    /// <summary>The export could not be persisted for infrastructure reasons.</summary>
    ProcessingUnavailable = 3,

    /// <summary>A "new documents" export found nothing new. Not an error: the
    /// requested result (an export with zero entries) never existed.</summary>
    NothingToExport = 4,

    /// <summary>An export of the same selection and filter for the same tenant
    /// is already being produced. Returning it instead of starting a second
    /// one is what keeps an uncertain client retry from double-counting usage.
    /// </summary>
    AlreadyInProgress = 5,
}

/// <summary>
/// NotReady is kept apart from NotFound so a caller can tell an export that exists but has no file
/// yet from one that does not exist.
/// </summary>
public enum DocumentExportDownloadStatus
{
    Ok = 0,
    NotFound = 1,
    NotReady = 2,
}
