namespace PririVel.Domain.Drive;

/// <summary>
/// Moved is 0, and AlreadyInPlace is a separate success where no move happened. DateRenamed is a
/// file left in its folder whose name took the new issue date.
/// </summary>
public enum DriveRelocationStatus
{
    Moved = 0,
    AlreadyInPlace = 1,
    FileNotFound = 2,
    FileTrashed = 3,
    DateRenamed = 4,
}

/// <summary>
/// Success, AlreadySynced and AlreadyQueued (0 to 2) are the outcomes where nothing is missing. The
/// remaining members each name why the sync did not run or failed.
/// </summary>
public enum InvoiceDriveSyncStatus
{
    Success = 0,
    AlreadySynced = 1,
    AlreadyQueued = 2,
    MissingDriveConnection = 3,
    MissingSourceFile = 4,
    MissingInvoiceDate = 5,
    Unauthorized = 6,
    Failed = 7,
}

public static class DriveMirrorBlockReason
{
    /// <summary>
    /// The standard rendition is still in flight. Retryable: the worker must
    /// mirror it the moment it lands, never strand the record here.
    /// </summary>
    public const string AwaitingConversion = "awaiting_conversion";

    /// <summary>
    /// An image kept from an older build, processed before the standard
    /// rendition existed and never backfilled. Not retryable on its own: there
    /// is no render origin to wait for.
    /// </summary>
    public const string LegacyImageNotQueued = "legacy_image_not_queued";

    /// <summary>
    /// Unlike the two reasons above, these carry no retry note. Nothing shown here marks them as
    /// retryable.
    /// </summary>
    public const string ConversionFailed = "conversion_failed";
    public const string NoDeliverableArtifact = "no_deliverable_artifact";
}
