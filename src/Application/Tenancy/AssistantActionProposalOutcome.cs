namespace PririVel.Application.Tenancy;

/// <summary>
/// Proposed is 0, so a default outcome claims a confirmation exists. Set it only when one was
/// actually produced.
/// </summary>
public enum AssistantActionProposalOutcome
{
    /// <summary>A confirmation exists; sending and button enabling are exactly this test.</summary>
    Proposed = 0,

    /// <summary>The focused client is gone — before or during the search.</summary>
    ClientUnavailable = 1,

    /// <summary>The client is fine and no request/document is in the executable
    /// state. Distinct from <see cref="Proposed"/> so a client with no open
    /// requests never gets a useless button and never a guessed action.</summary>
    NothingToDo = 2,

    NotConfigured = 3,
}
