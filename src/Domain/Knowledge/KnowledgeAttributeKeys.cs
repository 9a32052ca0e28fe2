namespace PririVel.Domain.Knowledge;

/// <summary>
/// Well-known lookup attribute keys shared by the catalog loader, every
/// PostgreSQL <c>resolve_*_at</c> wrapper, and service lookups. A typo here
/// would silently break applicability matching, so the keys live in one place.
/// </summary>
public static class KnowledgeAttributeKeys
{
    /// <summary>
    /// Keys are compared as exact strings, so editing a value changes every lookup that uses it.
    /// </summary>
    public const string Region = "region";
    public const string EntityRegime = "entity_regime";
}
