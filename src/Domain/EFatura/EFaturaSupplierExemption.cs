/*
 * Records that a tenant exempts a supplier, identified by NIF in raw and normalized form, with a
 * kind, an optional reason and a status that can later be revoked.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaSupplierExemption
{
    public Guid? Id { get; set; }

    public required string TenantId { get; init; }

    public required string SupplierNif { get; init; }

    public required string SupplierNifNormalized { get; init; }

    public string? SupplierNameSnapshot { get; init; }

    public string? Reason { get; init; }

    public required EFaturaSupplierExemptionKind Kind { get; init; }

    /// <summary>
    /// Status and the Revoked fields are settable, so a revocation is written onto the existing
    /// record.
    /// </summary>
    public EFaturaSupplierExemptionStatus Status { get; set; }

    public string? CreatedByUserId { get; init; }

    public DateTimeOffset? CreatedUtc { get; init; }

    public string? RevokedByUserId { get; set; }

    public DateTimeOffset? RevokedUtc { get; set; }
}
