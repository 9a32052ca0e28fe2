/*
 * Describes a document that blocks reconciliation: its invoice fields, links to the stored file
 * and delivery PDF, and the reasons it conflicts.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentReconciliationConflict
{
    public required Guid DocumentFileId { get; init; }
    public string? DocumentNumber { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public string? Atcud { get; init; }
    public DateTime? IssueDate { get; init; }
    public decimal? TotalAmount { get; init; }
    public string? Currency { get; init; }
    public string? FileUrl { get; init; }
    public string? DeliveryPdfUrl { get; init; }
    /// <summary>
    /// Both flags are required, so a consumer can always tell whether an existing e-Fatura match, a
    /// bank allocation or both hold the document.
    /// </summary>
    public required bool HasActiveEFaturaMatch { get; init; }
    public required bool HasActiveBankAllocation { get; init; }
    public required IReadOnlyList<string> Reasons { get; init; }
}
