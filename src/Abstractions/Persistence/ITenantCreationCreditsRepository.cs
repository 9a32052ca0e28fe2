using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence seam for PAID accounting-firm tenant-creation CAPACITY packages
/// (the dedicated purchase mechanism the
/// builder created tenants now CONSUME).
///
/// A separate product from the processing-credit packages: they consume
/// operational capacity, not upload/filing metering, so their effect is "can
/// create one more tenant" rather than "can start one more metered job".
/// Cross-tenant, nullable-tenant-by-grant: platform admin defines the SKU +
/// grants credit to a firm; the firm's allowed builder-created-tenant total is
/// its sum of active remaining capacity beyond the first-included tenant.
///
/// Mirrors the processing-credit contract faithfully: own-command connections,
/// BEGIN/COMMIT, never @-parameters, conditional UPDATE
/// consumption so a concurrent create cannot oversubscribe a grant.
/// </summary>
public interface ITenantCreationCreditsRepository
{
    /// <summary>Active, SKU-bearing package definitions.</summary>
    Task<IReadOnlyList<TenantCreationPackageDefinition>> ListActivePackagesAsync(CancellationToken ct);

    /// <summary>All SKUs (optionally including inactive).</summary>
    Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct);

    /// <summary>The firm-purchasable subset: PAID + active + public.</summary>
    Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct);

    /// <summary>
    /// Lookup by id that may include inactive packages; returns null when the id is unknown.
    /// </summary>
    Task<TenantCreationPackageDefinition> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct);

    /// <summary>Create a platform-admin SKU; returns the packages.id.</summary>
    Task<Guid> InsertPackageAsync(TenantCreationPackageDefinition package, CancellationToken ct);

    /// <summary>
    /// Appears alongside InsertPackageAsync with the same signature; callers should pick one path
    /// per SKU so a code is not inserted twice.
    /// </summary>
    Task<Guid> CreatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct);

    /// <summary>Edits mutable descriptive fields; the immutable code is ignored.</summary>
    Task<bool> UpdatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct);

    /// <summary>Grant capacity to an accounting firm; returns the grant id.</summary>
    Task<Guid> InsertGrantAsync(TenantCreationCreditGrant grant, CancellationToken ct);

    /// <summary>Active grants for a firm inclusive of platform-wide ones with a
    /// non-null window (excludes revoked + out-of-window grants) — the input the
    /// pure effective-capacity rule reads.</summary>
    Task<IReadOnlyList<TenantCreationCreditGrant>> ListActiveGrantsAsync(
        string tenantId, DateTimeOffset asOfUtc, CancellationToken ct);

    /// <summary>Atomic conditional UPDATE on tenant_addon_grants: consume only
    /// when remaining capacity covers the quantity. False = insufficient.</summary>
    Task<bool> TryConsumeAsync(Guid grantId, int quantity, DateTimeOffset consumedUtc, CancellationToken ct);

    /// <summary>Append-only usage log (the anti-manipulation ledger).</summary>
    Task InsertConsumptionAsync(TenantCreationCreditConsumption consumption, CancellationToken ct);

    /// <summary>The non-financial evidence row: which accounting tenant gained
    /// an operating tenant, in which consumption slot, drawn from which credit.
    /// Always written under the SAME repository transaction as the grant debit,
    /// the ledger row and the effective-limit integrity lock.</summary>
    Task InsertAllocationAsync(TenantCreationCreditAllocation allocation, CancellationToken ct);

    /// <summary>Recent capacity grants across ALL firms.</summary>
    Task<IReadOnlyList<TenantCreationCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct);
}
