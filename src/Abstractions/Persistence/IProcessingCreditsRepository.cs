using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence seam for PAID one-time PROCESSING packages (the
/// tenant preflight UX decision). Kind-matching model:
/// <list type="bullet">
///   <item><description>upload-credit packages have ONE dimension (uploads = quantity) — buying N grants N, consumed 1 per upload.</description></item>
///   <item><description>filing-package packages have TWO dimensions (uploads + operations) — ONE grant carries both, consumed together.</description></item>
/// </list>
/// All tables are CROSS-TENANT, nullable-tenant-by-grant: platform admin creates
/// the SKU + grants it to a tenant/user; the tenant preflight reads the ledger
/// before an upload and consumes when the upload is accepted. It is
/// community-only (no admin catalog UI, no purchase). Every write uses an
/// own-command connection (the closed proven pattern), BEGIN/COMMIT only,
/// never @-parameters.
/// </summary>
public interface IProcessingCreditsRepository
{
    /// <summary>Active, SKU-bearing package definitions (operators only).</summary>
    Task<IReadOnlyList<ProcessingPackageDefinition>> ListActivePackagesAsync(CancellationToken ct);

    /// <summary>
    /// Lookup by package id, which may return a package that is not active; purchase or grant paths
    /// check the active flag themselves.
    /// </summary>
    Task<ProcessingPackageDefinition> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct);

    /// <summary>Create a platform-admin SKU; returns the packages.id.</summary>
    Task<Guid> InsertPackageAsync(ProcessingPackageDefinition package, CancellationToken ct);

    /// <summary>Grant a package to a tenant/user; returns the grant id.</summary>
    Task<Guid> InsertGrantAsync(ProcessingCreditGrant grant, CancellationToken ct);

    /// <summary>Active grants for a tenant inclusive of platform-wide ones with a
    /// non-null window (excludes revoked + out-of-window grants).</summary>
    Task<IReadOnlyList<ProcessingCreditGrant>> ListActiveGrantsAsync(
        string tenantId, string userId, DateTimeOffset asOfUtc, CancellationToken ct);

    /// <summary>Atomic conditional UPDATE: consume only when the dimension's
    /// remaining capacity covers it. False = insufficient (race-safe).</summary>
    Task<bool> TryConsumeAsync(
        Guid grantId, ProcessingCreditKind kind, int quantity, DateTimeOffset consumedUtc, CancellationToken ct);

    /// <summary>Append-only usage log (never mutated — the anti-manipulation ledger).</summary>
    Task InsertConsumptionAsync(ProcessingCreditConsumption consumption, CancellationToken ct);
}
