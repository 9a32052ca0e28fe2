/*
 * Shape of a request saying an invoice is ready for accounting: company, user and Drive file ids
 * as strings, plus invoice data whose fields are all optional; Data starts as an empty instance,
 * not null.
 */
namespace PririVel.Domain.Delivery;

public sealed class InvoiceReadyForAccountingRequest
{
    public string CompanyId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DriveFileId { get; set; } = string.Empty;
    public InvoiceReadyForAccountingData Data { get; set; } = new();
}

public sealed class InvoiceReadyForAccountingData
{
    public string? InvoiceNumber { get; set; }
    public DateTime? IssueDate { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierNif { get; set; }
    public decimal? TotalAmount { get; set; }
    public string? Currency { get; set; }
    public string? OriginalFileName { get; set; }
    public string? DriveFileId { get; set; }
}
