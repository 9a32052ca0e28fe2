/*
 * Figures for one dashboard month: revenue, expense, balance, deductible VAT, reconciled item
 * count and the count of documents still processing.
 */
namespace PririVel.Application.Invoices;

public sealed class DashboardSummary
{
    public int Year { get; init; }
    public int Month { get; init; }
    public decimal RevenueAbs { get; init; }
    public decimal ExpenseAbs { get; init; }
    public decimal Balance { get; init; }
    public decimal DeductibleVatAbs { get; init; }
    public int ReconciledItemsCount { get; init; }
    public int PendingDocumentsCount { get; init; }
}
