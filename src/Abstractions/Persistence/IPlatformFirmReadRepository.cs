using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

/// <summary>Cross-tenant READ-ONLY BFF queries (Configuracion de plataforma).
/// Pure SELECTs over committed public state — no tx, never writes. Repeated
/// list calls aggregate duplicate counts per listed tenant at month
/// granularity (separate indexed counts, not one multiplied join); an
/// intra-snapshot race is tolerated for this monitoring surface
/// and the UI clarifies the state
/// clock is a granted-access SNAPSHOT, not live authorization. Large-total
/// OFFSET paging does no per-tenant work.</summary>
public interface IPlatformFirmReadRepository
{
    /// <summary>
    /// Returns one page plus the total match count for the pager; counts come from separate
    /// per-tenant queries and may drift slightly within one call.
    /// </summary>
    Task<(IReadOnlyList<PlatformFirmSummary> Items, int Total)> ListAsync(
        PlatformFirmQuery query, CancellationToken ct);

    /// <summary>Null ⇔ not found (service maps to the uniform not_found).
    /// Client totals exclude firm-originated projections.</summary>
    Task<PlatformFirmDetail> GetAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>
    /// Platform-wide aggregate read with no tenant argument, so it is cross-tenant by construction.
    /// </summary>
    Task<PlatformOverview> GetOverviewAsync(CancellationToken ct);
}
