/*
 * Aggregated figures for one supplier key: optional tax number, display name, document count,
 * total amount and latest document date.
 */
namespace PririVel.Domain.Invoices;

public sealed class SupplierSummary
{
    public string Key { get; set; } = string.Empty;
    public string? Nif { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DocumentCount { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? LastDocumentDate { get; set; }
}
