/*
 * Gives admin code access to processing-package definitions and recent credit grants. The three
 * list methods forward straight to the injected repository. Create and update first pass the
 * incoming definition through NormalizePackage, then hand the repository the resulting new copy,
 * so the caller's object is left as it was.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class ProcessingPackageCatalogService
{
    private readonly IProcessingPackageAdminRepository _repo;

    public ProcessingPackageCatalogService(IProcessingPackageAdminRepository repo)
    {
        _repo = repo;
    }

    public Task<IReadOnlyList<ProcessingPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct)
        => _repo.ListPackagesAsync(includeInactive, ct);

    public Task<IReadOnlyList<ProcessingPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct)
        => _repo.ListPaidPublicPackagesAsync(ct);

    public Task<IReadOnlyList<ProcessingCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct)
        => _repo.ListRecentGrantsAsync(limit, ct);

    public async Task<Guid> CreatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.CreatePackageAsync(normalized, ct);
    }

    public async Task<bool> UpdatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct)
    {
        var normalized = NormalizePackage(package);
        return await _repo.UpdatePackageAsync(normalized, ct);
    }

    /// <summary>
    /// Builds a fresh definition. Key is trimmed and lower-cased with invariant culture, so "
    /// Pro-Plus " becomes "pro-plus", and Name is trimmed. StripePriceId and Notes become null when
    /// blank or whitespace and are trimmed otherwise. Credit counts, price, validity, activity and
    /// timestamps copy across unchanged. A null Key or Name throws before the repository is
    /// reached.
    /// </summary>
    private static ProcessingPackageDefinition NormalizePackage(ProcessingPackageDefinition package)
        => new()
        {
            Id = package.Id,
            Key = package.Key.Trim().ToLowerInvariant(),
            Name = package.Name.Trim(),
            Type = package.Type,
            PriceEur = package.PriceEur,
            StripePriceId = string.IsNullOrWhiteSpace(package.StripePriceId) ? null : package.StripePriceId.Trim(),
            IngestionCredits = package.IngestionCredits,
            ReprocessCredits = package.ReprocessCredits,
            ValidityDays = package.ValidityDays,
            IsActive = package.IsActive,
            Notes = string.IsNullOrWhiteSpace(package.Notes) ? null : package.Notes.Trim(),
            CreatedUtc = package.CreatedUtc,
            UpdatedUtc = package.UpdatedUtc
        };
}
