/*
 * One page of supplier summaries with a total count.
 */
namespace PririVel.Domain.Invoices;

public sealed class SupplierSummaryPage
{
    public int Total { get; set; }
    /// <summary>
    /// Defaults to an empty array, never null.
    /// </summary>
    public IReadOnlyList<SupplierSummary> Items { get; set; } = Array.Empty<SupplierSummary>();
}
