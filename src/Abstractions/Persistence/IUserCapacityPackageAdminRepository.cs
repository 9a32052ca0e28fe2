using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// PLATFORM-ADMIN SKU maintenance for the accounting-firm user-capacity product
/// (client - user confirmation storefront). Deliberately SEPARATE from
/// <see cref="IUserCapacityCreditsRepository"/>, which stays the purchasable
/// catalog + grant/consume path the billing slice will drive. The payment/
/// entitlement adapter slice was the last placeholder of this product and is
/// now REAL: <c>StripeUserCapacityEntitlementService</c> purchases + consumes
/// against these packages. Own-command connections only, BEGIN/COMMIT, never
/// <c>@</c>-params.
/// </summary>
public interface IUserCapacityPackageAdminRepository
{
    /// <summary>All SKUs (optionally including inactive) for the admin grid.</summary>
    Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct);
    /// <summary>The customer-purchasable subset: PAID + active + public, user-
    /// capacity audience. Reused by the payment slice (placeholder now) and as
    /// the only package source the public storefront may read.</summary>
    Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct);
    Task<Guid> CreatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct);
    /// <summary>Edits mutable descriptive fields; the immutable code is ignored.</summary>
    Task<bool> UpdatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct);
    /// <summary>Recent capacity grants across ALL tenants (operator issuance view).</summary>
    Task<IReadOnlyList<UserCapacityCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct);
}
