using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

/// <summary>Cross-tenant READ-ONLY user queries for the platform BFF. Pure
/// SELECTs over committed public state — no write surface, never mutates,
/// and NO mutation endpoint exists in this slice.</summary>
public interface IPlatformUserReadRepository
{
    /// <summary>Prefix search over both stored user emails (cross-tenant —
    /// these endpoints ARE the escape valve; platform masks, tenant does
    /// not). Match-first-then-aggregate: the paged set is selected by match
    /// alone, then only those ≤50 rows are aggregated, so paging stays tight
    /// regardless of user count or memberships-per-user. Total= matched users.</summary>
    Task<(IReadOnlyList<PlatformUserSummary> Items, int Total)> SearchAsync(
        PlatformUserQuery query, CancellationToken ct);

    /// <summary>Identity (security claims only) + every active membership +
    /// distinct active platform roles. Null ⇔ user does not exist or is
    /// deactivated (service maps to the uniform not_found).</summary>
    Task<PlatformUserDetail> GetAsync(string userId, CancellationToken ct);
}
