/*
 * Exception for opening a document request on an e-Fatura row that already has one open.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentRequestConflictException : Exception
{
    public EFaturaDocumentRequestConflictException()
        : base("An open document request already exists for this e-Fatura row.")
    {
    }
}
