/*
 * Flattens one reconciliation chain into a single row: the e-Fatura record, the matched document,
 * and the bank movement with its allocation, plus exemption flags and a date for ordering.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaReconciliationChainRow
{
    public required string TenantId { get; init; }
    /// <summary>
    /// Each part's identifier is nullable, so a row can lack the e-Fatura record, the document or
    /// the movement.
    /// </summary>
    public Guid? EFaturaImportRowId { get; init; }
    public string? EFaturaIssuerName { get; init; }
    public string? EFaturaIssuerNif { get; init; }
    public string? EFaturaDocumentNumber { get; init; }
    public string? EFaturaAtcud { get; init; }
    /// <summary>
    /// The e-Fatura issue date is a DateOnly while document and movement dates are DateTime, so
    /// comparing them needs a conversion.
    /// </summary>
    public DateOnly? EFaturaIssueDate { get; init; }
    public decimal? EFaturaTotalAmount { get; init; }
    public Guid? DocumentFileId { get; init; }
    public string? DocumentSupplierName { get; init; }
    public string? DocumentSupplierNif { get; init; }
    public string? DocumentInvoiceNumber { get; init; }
    public string? DocumentAtcud { get; init; }
    public DateTime? DocumentIssueDate { get; init; }
    public DateTime? DocumentPaymentDueDate { get; init; }
    public decimal? DocumentTotalAmount { get; init; }
    public string? DocumentStatus { get; init; }
    public Guid? AllocationId { get; init; }
    public Guid? StatementLineId { get; init; }
    public string? MovementDescription { get; init; }
    public DateTime? MovementDate { get; init; }
    public decimal? MovementAmount { get; init; }
    public decimal? AllocatedAmount { get; init; }
    /// <summary>
    /// Both exemption flags default to false, and their reasons are free text that may be null.
    /// </summary>
    public bool IsEFaturaExempt { get; init; }
    public string? EFaturaExemptionReason { get; init; }
    public bool IsDocumentUploadExempt { get; init; }
    public string? DocumentUploadExemptionReason { get; init; }
    /// <summary>
    /// ChronologicalDate is a non-nullable DateTime, so it is DateTime.MinValue when not set.
    /// </summary>
    public DateTime ChronologicalDate { get; init; }
}
