/*
 * Holds one extracted line of a document. LineNo gives its 1-based position and RawJson keeps the
 * untouched JSON element. Description, quantity, unit price, VAT rate and line total come from the
 * mapper, as do the movement fields, dates, origin, balance and MovType.
 */
namespace PririVel.Domain.Invoices;

public sealed class InvoiceLine
{
    public Guid? Id { get; set; }
    public Guid? InvoiceFileId { get; set; }
    public int LineNo { get; set; }
    public string? RawJson { get; set; }

    public string? Description { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? VatRate { get; set; }
    public decimal? LineTotal { get; set; }

    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    public string? Origin { get; set; }

    public decimal? AccountBalance { get; set; }
    /// <summary>
    /// When set by the mapper, this is only "credito", "debito" or null.
    /// </summary>
    public string? MovType { get; set; }

    public string? ParseMethod { get; set; }
    public decimal? Confidence { get; set; }
    public DateTime? LineDate { get; set; }
    public DateTime? ServicePeriodStart { get; set; }
    public DateTime? ServicePeriodEnd { get; set; }
    public string? BuyerNif { get; set; }
    public decimal? DiscountPercent { get; set; }
    public decimal? DiscountAmount { get; set; }

    public DateTime? CreatedUtc { get; set; }

    public string? TenantId { get; set; }
    public string? UserId { get; set; }
}
