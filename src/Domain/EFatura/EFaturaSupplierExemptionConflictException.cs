/*
 * Exception for adding a supplier exemption when an active one already exists for the tenant and
 * normalized NIF; both values are kept as properties for handlers.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaSupplierExemptionConflictException : InvalidOperationException
{
    public EFaturaSupplierExemptionConflictException(string tenantId, string supplierNifNormalized)
        : base(
            $"e-Fatura supplier exemption conflict for tenant='{tenantId}' nif='{supplierNifNormalized}': " +
            "an active exemption already exists.")
    {
        TenantId = tenantId;
        SupplierNifNormalized = supplierNifNormalized;
    }

    public string TenantId { get; }
    public string SupplierNifNormalized { get; }
}
