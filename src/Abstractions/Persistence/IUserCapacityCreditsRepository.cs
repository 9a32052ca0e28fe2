using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence seam for PAID accounting-firm USER CAPACITY packages
/// (the "accounting firms need more users" product). A separate axis from the
/// processing-credit packages (which meter UPLOAD QUANTITY, not user headcount):
/// this one extends a firm's purchased USER CAPACITY (plan users_min/users_max),
/// sold against <see cref="UserCapacityConsumptionKind.UsersCreated"/> /
/// <see cref="UserCapacityConsumptionKind.InvitationsAccepted"/> via the existing
/// tenant-credit consume engine (<c>IProductEntitlementService.TryGrantPrincipalAsync</c>).
///
/// Cross-tenant, nullable-tenant-by-grant: platform admin defines the SKU + grants
/// it to a firm. Own-command connections, BEGIN/COMMIT, never @-parameters,
/// conditional UPDATE on the dimension so a concurrent grant cannot oversubscribe.
/// </summary>
public interface IUserCapacityCreditsRepository
{
    /// <summary>Active, SKU-bearing package definitions (what a firm can buy).</summary>
    Task<IReadOnlyList<UserCapacityPackageDefinition>> ListActivePackagesAsync(CancellationToken ct);

    Task<UserCapacityPackageDefinition> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct);

    /// <summary>Create a platform-admin SKU; returns the packages.id.</summary>
    Task<Guid> InsertPackageAsync(UserCapacityPackageDefinition package, CancellationToken ct);

    /// <summary>Grant a package to a tenant/user; returns the grant id.</summary>
    Task<Guid> InsertGrantAsync(UserCapacityCreditGrant grant, CancellationToken ct);

    /// <summary>Active grants for a tenant inclusive of platform-wide ones with a
    /// non-null window (excludes revoked + out-of-window grants).</summary>
    Task<IReadOnlyList<UserCapacityCreditGrant>> ListActiveGrantsAsync(
        string tenantId, DateTimeOffset asOfUtc, CancellationToken ct);

    /// <summary>Atomic conditional UPDATE: consume only when the capacity dimension's
    /// remaining capacity covers it. False = insufficient (race-safe).</summary>
    Task<bool> TryConsumeAsync(
        Guid grantId, int quantity, DateTimeOffset consumedUtc, CancellationToken ct);

    /// <summary>Append-only usage log (never mutated — the anti-manipulation ledger).</summary>
    Task InsertConsumptionAsync(UserCapacityCreditConsumption consumption, CancellationToken ct);
}
