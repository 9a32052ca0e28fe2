/*
 * Describes assistant evidence: where it came from, how it was retrieved, what kind of statement
 * it supports, the type of a fact value and the direction of a comparison.
 */
namespace PririVel.Domain.Assistant;

public enum AssistantSourceType
{
    ClientAttention = 0,
    ClientReadiness = 1,
    OfficialKnowledge = 2,
    ClientDocument = 3,
    EFaturaRecord = 4,
    DocumentRequest = 5,
    BankMovement = 6,
}

/// <summary>
/// The retrieval methods run from exact identifier to lexical search.
/// </summary>
public enum AssistantRetrievalMethod
{
    ExactIdentifier = 0,
    StructuredFilter = 1,
    Lexical = 2,
}

public enum AssistantStatementKind
{
    Fact = 0,
    Comparison = 1,
    SupportedReason = 2,
    Correlation = 3,
    UnknownCause = 4,
}

public enum AssistantFactValueType
{
    Count = 0,
    Date = 1,
    State = 2,
    Text = 3,
    Boolean = 4,
}

public enum AssistantComparisonDirection
{
    MoreThanBefore = 0,
    LessThanBefore = 1,
    SameAsBefore = 2,
    Mixed = 3,
    NotComparable = 4,
}
