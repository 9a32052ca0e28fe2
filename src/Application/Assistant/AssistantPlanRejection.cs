using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>Why a plan arrived un-runnable. <see cref="None"/> means it didn't.</summary>
public enum AssistantPlanRejection
{
    /// <summary>
    /// None is 0, so a default rejection means the plan is runnable. Every validation that fails
    /// must set a member other than None.
    /// </summary>
    None = 0,
    Missing = 1,
    UndefinedIntent = 2,
    NoReads = 3,
    TooManyReads = 4,
    SeveralReadsNotAllowed = 5,
    UndefinedTool = 6,
    UndefinedScope = 7,
    ToolNotAllowedForIntent = 8,

    /// <summary>A tool targeted a scope its own argument type forbids — a client
    /// tool handed a portfolio scope, or the reverse.</summary>
    IncompatibleScope = 9,

    DuplicateRead = 10,
    InvalidPeriod = 11,

    InvalidChain = 12,
}
