namespace PririVel.Domain.Knowledge;

/// <summary>
/// Applicability verdict of a classified regulation for one client context.
/// Persisted as a stable integer (raw values are a contract: never renumber,
/// only append).
/// </summary>
public enum KnowledgeApplicabilityState
{
    /// <summary>
    /// A version is in force onward from the context date and every required
    /// attribute is known.
    /// </summary>
    Applicable = 0,

    /// <summary>
    /// A version is in force, but at least one attribute only excludes the
    /// rule (Algarve-only, FSI...), so remaining silent is legitimate.
    /// </summary>
    NotApplicable = 1,

    /// <summary>
    /// No version decided the point in force, or a needed attribute is
    /// unknown. Explicit, never silent.
    /// </summary>
    InsufficientData = 2,

    /// <summary>
    /// Several versions in force at the date without an effective-window
    /// discriminator, or several exclusive rules at once.
    /// </summary>
    Conflict = 3,
}
