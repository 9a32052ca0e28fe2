/*
 * Gives admin code access to tenant-creation package definitions and recent grants. The three list
 * methods forward to the injected repository. Create and update pass the repository a normalized
 * copy built by NormalizePackage instead of the caller's object.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class TenantCreationPackageCatalogService
{
    private readonly ITenantCreationPackageAdminRepository _repo;

    public TenantCreationPackageCatalogService(ITenantCreationPackageAdminRepository repo)
    {
        _repo = repo;
    }

    public Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct)
        => _repo.ListPackagesAsync(includeInactive, ct);

    public Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct)
        => _repo.ListPaidPublicPackagesAsync(ct);

    public Task<IReadOnlyList<TenantCreationCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct)
        => _repo.ListRecentGrantsAsync(limit, ct);

    public async Task<Guid> CreatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.CreatePackageAsync(normalized, ct);
    }

    public async Task<bool> UpdatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.UpdatePackageAsync(normalized, ct);
    }

    /// <summary>
    /// Trims Key but keeps its case, so " Team " is stored as "Team", and trims Name. StripePriceId
    /// and Notes turn null when blank and are trimmed otherwise. Slots, price, validity, activity
    /// and timestamps copy across unchanged. A null Key or Name throws before any repository call.
    /// </summary>
    private static TenantCreationPackageDefinition NormalizePackage(TenantCreationPackageDefinition package)
        => new()
        {
            Id = package.Id,
            Key = package.Key.Trim(),
            Name = package.Name.Trim(),
            Type = package.Type,
            PriceEur = package.PriceEur,
            StripePriceId = string.IsNullOrWhiteSpace(package.StripePriceId) ? null : package.StripePriceId.Trim(),
            AdditionalTenantSlots = package.AdditionalTenantSlots,
            ValidityDays = package.ValidityDays,
            IsActive = package.IsActive,
            Notes = string.IsNullOrWhiteSpace(package.Notes) ? null : package.Notes.Trim(),
            CreatedUtc = package.CreatedUtc,
            UpdatedUtc = package.UpdatedUtc
        };
}
