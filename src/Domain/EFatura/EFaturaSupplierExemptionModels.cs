/*
 * The kind and status of a supplier's e-Fatura exemption.
 */
namespace PririVel.Domain.EFatura;

public enum EFaturaSupplierExemptionKind
{
    no_efatura = 0,
    no_document = 1,
}

public enum EFaturaSupplierExemptionStatus
{
    active = 0,
    revoked = 1,
}
