using PririVel.Domain.Invoices;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Input payload for classifying invoice/document metadata before financial posting.
/// </summary>
public sealed class InvoiceTransactionClassificationInput
{
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Null document type means the type was not determined upstream.
    /// </summary>
    public InvoiceDocType? DocType { get; set; }
    public decimal? TotalAmount { get; set; }
    public string? Description { get; set; }
    public string? SourceHint { get; set; }
    public string? VersionHint { get; set; }
}
