using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// PLATFORM-ADMIN SKU maintenance for the processing credit product (client -
/// processing credit storefront). Deliberately SEPARATE from
/// <see cref="IProcessingCreditsRepository"/>, which stays the OPERATOR
/// (core)-scoped purchasable catalog + grant/consume path: admin CRUD is the
/// NO-tenant surface, the customer/PayPal storefront the operator-catalog
/// surface. The admin (and payment) surface are placeholder by product
/// decision; the entity + ACTUAL credit PURCHASE + grant transition machinery
/// is now REAL behind it (the storefront create/capture + grant creation in
/// <c>IProcessingCreditOrdersRepository</c>, the operator
/// <c>TryConsumeAsync</c> the consumption path) — THIS SKU catalog admin
/// remains a placeholder.
/// Own-command connections only, BEGIN/COMMIT, never <c>@</c>-params.
/// </summary>
public interface IProcessingPackageAdminRepository
{
    /// <summary>All SKUs (optionally including inactive) for the admin grid.</summary>
    Task<IReadOnlyList<ProcessingPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct);
    /// <summary>The customer-purchasable subset: PAID + active + public. Reused by
    /// the payment slice (placeholder now) and as the only package source the
    /// public storefront may read.</summary>
    Task<IReadOnlyList<ProcessingPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct);
    /// <summary>
    /// Returns the new package id; the code set here becomes immutable because UpdatePackageAsync
    /// ignores it.
    /// </summary>
    Task<Guid> CreatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct);
    /// <summary>Edits mutable descriptive fields; the immutable code is ignored.</summary>
    Task<bool> UpdatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct);
    /// <summary>Recent credit grants across ALL tenants (operator issuance view).</summary>
    Task<IReadOnlyList<ProcessingCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct);
}
