/*
 * Declares tenant-scoped storage for supplier exemptions. It creates them, finds the active one by
 * normalized supplier NIF and kind, lists them with optional revoked rows and kind, and revokes
 * one by id.
 */
using PririVel.Domain.EFatura;

namespace PririVel.Abstractions.Persistence;

public interface IEFaturaSupplierExemptionRepository
{
    Task<EFaturaSupplierExemption> CreateAsync(
        EFaturaSupplierExemption exemption,
        CancellationToken ct);

    Task<EFaturaSupplierExemption?> GetActiveByNifAsync(
        string tenantId,
        string supplierNifNormalized,
        EFaturaSupplierExemptionKind kind,
        CancellationToken ct);

    /// <summary>
    /// kind is optional here but required in GetActiveByNifAsync.
    /// </summary>
    Task<IReadOnlyList<EFaturaSupplierExemption>> ListAsync(
        string tenantId,
        bool includeRevoked,
        EFaturaSupplierExemptionKind? kind,
        CancellationToken ct);

    // Reports whether a row was actually revoked.
    Task<bool> RevokeAsync(
        string tenantId,
        Guid id,
        string? revokedByUserId,
        CancellationToken ct);
}
