namespace PririVel.Domain.Assistant;

/// <summary>
/// Explicit values keep each member's number fixed even if members are reordered or new ones are
/// inserted.
/// </summary>
public enum AssistantActionType
{
    /// <summary>
    /// Re-send the local (never provider) request mail to the client of ONE
    /// open request, targeting its exact missing scopes.
    /// </summary>
    SendDocumentReminder = 0,

    /// <summary>
    /// Re-run extraction for the processing-failed documents as delegated.
    /// </summary>
    ReprocessFailedDocuments = 1,
}

/// <summary>
/// How serious a preview's consequence is, so the confirmation copy warns in
/// proportion instead of burying a real cost in reassurance text.
/// </summary>
public enum AssistantActionImpact
{
    /// <summary>Contacts an external client.</summary>
    SendsEmailToClient = 0,

    /// <summary>Re-runs extraction and consumes credited quota.</summary>
    RetriggersDocumentProcessing = 1,
}

/// <summary>
/// Only Succeeded and PartiallySucceeded report that anything changed. Every other status,
/// including Failed, promises that nothing was done for any item.
/// </summary>
public enum AssistantActionStatus
{
    /// <summary>
    /// Everything the preview promised was done.
    /// </summary>
    Succeeded = 0,

    /// <summary>
    /// At least one item succeeded and at least one skipped or failed.
    /// </summary>
    PartiallySucceeded = 1,

    /// <summary>
    /// No item could be done at all — nothing changed for any of them.
    /// </summary>
    Skipped = 2,

    /// <summary>
    /// The whole execution failed (crash or dependency outage). Never means
    /// an item "might have" been done.
    /// </summary>
    Failed = 3,

    /// <summary>
    /// The token passed HMAC but is past its expiry. Nothing was done.
    /// </summary>
    Expired = 4,

    /// <summary>
    /// The actor could not run this action at all (access revoked, capability
    /// withdrawn). Nothing was done for anybody.
    /// </summary>
    Unauthorized = 5,

    /// <summary>
    /// The underlying entity changed between preview and execution (a request
    /// resolved, documents already leave validation). Nothing was done.
    /// </summary>
    Stale = 6,
}

/// <summary>
/// Per-item result beneath the run's AssistantActionStatus. All items succeeding gives Succeeded, a
/// mix gives PartiallySucceeded, and no item done at all gives Skipped.
/// </summary>
public enum AssistantActionItemStatus
{
    Succeeded = 0,
    Skipped = 1,
    Failed = 2,
}

/// <summary>
/// Each entity kind addresses its row differently (a request by its business
/// tenant, a document by scope row id + tenant uuid), so the transport is
/// explicit instead of one string with two meanings.
/// </summary>
public enum AssistantActionEntityKind
{
    OpenDocumentRequest = 0,

    FailedDocument = 1,
}

/// <summary>
/// Typed so renderers and the knowledge test can reason about triggers, and
/// because a version embedded in a failed token can name a condition this
/// build never heard of — that must be representable (and rejected), not a
/// null.
/// </summary>
public enum AssistantActionPrecondition
{
    /// <summary>
    /// NoReminderInTheLast24Hours puts its 24-hour window in the member name, so changing the
    /// window means renaming the member as well.
    /// </summary>
    ActorKeepsAccessAndCapability = 0,
    RequestsStillOpen = 1,
    NoReminderInTheLast24Hours = 2,
    DocumentsStillFailed = 3,
    WithinPlanReprocessLimit = 4,
}

/// <summary>
/// Snake_case reason strings, one per item. These are const, so their values are compiled into
/// callers, and changing one requires rebuilding every user.
/// </summary>
public static class AssistantActionReasonCodes
{
    public const string NotAvailable = "not_available";
    public const string RecentlyReminded = "recently_reminded";
    public const string NoRecipient = "no_recipient";
    public const string NoLongerFailed = "no_longer_failed";
    public const string LimitReached = "limit_reached";
    public const string UnexpectedError = "unexpected_error";
}
