/*
 * Compact view of a document tied to an e-Fatura row, with its invoice fields and URLs for the
 * stored file and a delivery PDF.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaMatchedDocumentSummary
{
    public required Guid Id { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public decimal? TotalAmount { get; init; }
    public DateTime? IssueDate { get; init; }
    public string? Atcud { get; init; }
    public string? FileUrl { get; init; }
    public string? DeliveryPdfUrl { get; init; }
}
