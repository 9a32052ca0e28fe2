using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Read-only catalog surface; rules are addressed by code plus version, so one code can have
/// several versions.
/// </summary>
public interface IPlatformKnowledgeCatalogRepository
{
    /// <summary>Filtered page over the catalog. <c>industry</c> is scored
    /// (any code or '*') so a generic rule matches every client; the other
    /// catalog axes are plain equality. <c>legal_status</c> is catalog
    /// vocabulary ('active'/'deprecated'/...) and must NOT collide with the
    /// knowledge lifecycle's own 'deprecated' state (kept here precisely so
    /// later versioning can add that without renaming this axis).</summary>
    Task<(IReadOnlyList<PlatformKnowledgeRuleView> Items, int Total)> ListAsync(
        PlatformKnowledgeQuery query, CancellationToken ct);

    /// <summary>
    /// Exact code and version lookup with no industry scoring, unlike ListAsync; returns null when
    /// that pair does not exist.
    /// </summary>
    Task<PlatformKnowledgeRuleView> GetAsync(string code, int version, CancellationToken ct);
}
