/*
 * Gives admin code access to user-capacity package definitions and recent grants. Listing forwards
 * to the injected repository. Create and update hand the repository a normalized copy from
 * NormalizePackage rather than the caller's object.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class UserCapacityPackageCatalogService
{
    private readonly IUserCapacityPackageAdminRepository _repo;

    public UserCapacityPackageCatalogService(IUserCapacityPackageAdminRepository repo)
    {
        _repo = repo;
    }

    public Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct)
        => _repo.ListPackagesAsync(includeInactive, ct);

    public Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct)
        => _repo.ListPaidPublicPackagesAsync(ct);

    public Task<IReadOnlyList<UserCapacityCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct)
        => _repo.ListRecentGrantsAsync(limit, ct);

    public async Task<Guid> CreatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.CreatePackageAsync(normalized, ct);
    }

    public async Task<bool> UpdatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.UpdatePackageAsync(normalized, ct);
    }

    /// <summary>
    /// Key is trimmed and lower-cased with invariant culture, so " Seats-10 " becomes "seats-10",
    /// and Name is trimmed. A blank StripePriceId or Notes becomes null, and other values are
    /// trimmed. Slot count, price, validity, activity and timestamps copy unchanged. A null Key or
    /// Name throws before the repository is called.
    /// </summary>
    private static UserCapacityPackageDefinition NormalizePackage(UserCapacityPackageDefinition package)
        => new()
        {
            Id = package.Id,
            Key = package.Key.Trim().ToLowerInvariant(),
            Name = package.Name.Trim(),
            Type = package.Type,
            PriceEur = package.PriceEur,
            StripePriceId = string.IsNullOrWhiteSpace(package.StripePriceId) ? null : package.StripePriceId.Trim(),
            AdditionalUserSlots = package.AdditionalUserSlots,
            ValidityDays = package.ValidityDays,
            IsActive = package.IsActive,
            Notes = string.IsNullOrWhiteSpace(package.Notes) ? null : package.Notes.Trim(),
            CreatedUtc = package.CreatedUtc,
            UpdatedUtc = package.UpdatedUtc
        };
}
