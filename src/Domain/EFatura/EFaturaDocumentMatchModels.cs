/*
 * The status and origin of an e-Fatura record to document match.
 */
namespace PririVel.Domain.EFatura;

public enum EFaturaDocumentMatchStatus
{
    active = 0,
    removed = 1,
}

public enum EFaturaDocumentMatchOrigin
{
    auto_exact = 0,
    manual = 1,
}
