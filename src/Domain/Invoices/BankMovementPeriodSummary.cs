/*
 * Period totals for bank movements: revenue, expense and deductible VAT amounts, the balance, and
 * counts and sums for reconciled and digitized invoices.
 */
namespace PririVel.Domain.Invoices;

public sealed class BankMovementPeriodSummary
{
    public decimal RevenueAbs { get; set; }
    public decimal ExpenseAbs { get; set; }
    public decimal Balance { get; set; }
    public decimal DeductibleVatAbs { get; set; }
    public int ReconciledItemsCount { get; set; }
    public int DigitizedInvoicesCount { get; set; }
    public decimal ReconciledDigitizedInvoicesTotalAmount { get; set; }
    public int ReconciledInvoicesCount { get; set; }
}
