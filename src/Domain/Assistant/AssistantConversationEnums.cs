/*
 * Small enums for assistant conversations: speaker roles, append failure, history focus, evidence
 * certainty and step input.
 */
namespace PririVel.Domain.Assistant;

public enum AssistantTurnRole
{
    User = 0,
    Assistant = 1,
}

public enum AssistantMessageRole
{
    User = 0,
    Assistant = 1,
}

/// <summary>
/// None is 0, the enum's default value.
/// </summary>
public enum AssistantAppendFailure
{
    None = 0,
    ConversationFull = 1,
}

public enum AssistantHistoryFocus
{
    All = 0,
    Readiness = 1,
    Reconciliation = 2,
    Documents = 3,
    Requests = 4,
    Processing = 5,
}

public enum AssistantEvidenceState
{
    Confirmed = 0,
    InsufficientData = 1,
    Bounded = 2,
    Unresolved = 3,
}

public enum AssistantStepInput
{
    None = 0,
    PreviousClients = 1,
}
