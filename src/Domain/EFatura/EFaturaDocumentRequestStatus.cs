/*
 * The lifecycle of an e-Fatura document request: open until it is resolved.
 */
namespace PririVel.Domain.EFatura;

public enum EFaturaDocumentRequestStatus
{
    open = 0,
    resolved = 1,
}
