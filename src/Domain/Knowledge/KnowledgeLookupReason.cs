namespace PririVel.Domain.Knowledge;

/// <summary>
/// Why a knowledge resolution is not confident. <see cref="None"/> is the only
/// value with a null reason column; every other value pairs with
/// <see cref="KnowledgeApplicabilityState.InsufficientData"/> or
/// <see cref="KnowledgeApplicabilityState.Conflict"/>.
/// </summary>
public enum KnowledgeLookupReason
{
    /// <summary>
    /// Only None maps to a null reason. Any other value implies InsufficientData or Conflict, and a
    /// new reason takes 7.
    /// </summary>
    None = 0,
    NoRuleFound = 1,
    NoRuleInForce = 2,
    MissingInputs = 3,
    OverlappingVersions = 4,
    ExclusiveRulesConflict = 5,
    TooBroad = 6,
}
