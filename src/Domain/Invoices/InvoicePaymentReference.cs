/*
 * Stores a payment reference attached to one document in a tenant. Its Source defaults to
 * "manual", and it keeps creator and updater ids.
 */
namespace PririVel.Domain.Invoices;

public sealed class InvoicePaymentReference
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid InvoiceFileId { get; set; }
    public string PaymentReference { get; set; } = string.Empty;
    public string Source { get; set; } = "manual";
    public string? CreatedByUserId { get; set; }
    public string? UpdatedByUserId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
