using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// PLATFORM-ADMIN SKU maintenance for the accounting-firm tenant-creation
/// capacity product. Deliberately SEPARATE from
/// <see cref="ITenantCreationCreditsRepository"/>, which stays the firm
/// (modality-scoped) purchasable catalog + grant/consume path: admin CRUD is the
/// NO-tenant surface, billing's the firm-scoped one. The payment/entitlement
/// slice was the last placeholder of this product — the admin SKU CRUD, the
/// cross-tenant grant ledger read and the paid purchase + effective-limit
/// consumption part are now all real; cfg.ProductEntitlementMode
/// flips to StripeLedger.
/// Own-command connections only, BEGIN/COMMIT, never <c>@</c>-params.
/// </summary>
public interface ITenantCreationPackageAdminRepository
{
    /// <summary>All SKUs (optionally including inactive) for the admin grid.</summary>
    Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct);
    /// <summary>The firm-purchasable subset: PAID + active + public for the
    /// accounting_firm package audience (modality rows ride this same table with
    /// accounting_modality = NULL — excluded). The customer storefront's only
    /// firm-capacity source; the admin grid keeps the full set via
    /// <see cref="ListPackagesAsync"/>.</summary>
    Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct);
    /// <summary>
    /// Returns the new SKU id; the code given here cannot be changed later because
    /// UpdatePackageAsync ignores it.
    /// </summary>
    Task<Guid> CreatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct);
    /// <summary>Edits mutable descriptive fields; the immutable code is ignored.</summary>
    Task<bool> UpdatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct);
    /// <summary>Recent capacity grants across ALL firms (operator issuance view).</summary>
    Task<IReadOnlyList<TenantCreationCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct);
}
