/*
 * Adds the e-Fatura row's issuer, ATCUD, number, issue date and total to a document request, so
 * one object carries both.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentRequestItem : EFaturaDocumentRequest
{
    public string? IssuerName { get; init; }
    public string? Atcud { get; init; }
    public string? DocumentNumber { get; init; }
    public DateOnly? IssueDate { get; init; }
    public decimal? TotalAmount { get; init; }
}
