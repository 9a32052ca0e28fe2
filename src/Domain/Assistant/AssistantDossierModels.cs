/*
 * Dossier vocabulary for the assistant: usage windows, history metrics, and string codes for the
 * limitations that qualify a history answer.
 */
namespace PririVel.Domain.Assistant;

/// <summary>
/// Last7Days is 0 and is therefore the default window.
/// </summary>
public enum AssistantUsageWindow
{
    Last7Days = 0,
    Today = 1,
    Yesterday = 2,
}

public enum AssistantHistoryMetric
{
    MissingDocuments = 0,
    RequestedDocuments = 1,
    ReconciliationReview = 2,
    DocumentsReceived = 3,
    ArrivalLagDays = 4,
    RequestsOpened = 5,
    RequestsResolved = 6,
    ProcessingFailures = 7,
}

/// <summary>
/// These are lower snake_case codes, and because they are const each is inlined into callers at
/// compile time.
/// </summary>
public static class AssistantHistoryLimitations
{
    public const string StateIsCurrent = "state_is_current";
    public const string CurrentPeriodPartial = "current_period_partial";
    public const string LastReminderOnly = "last_reminder_only";
    public const string FailuresAreAFloor = "failures_are_a_floor";
    public const string LookbackLimited = "lookback_limited";
    public const string SmallSample = "small_sample";
}
