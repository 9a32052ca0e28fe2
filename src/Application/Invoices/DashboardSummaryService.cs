/*
 * Builds the dashboard summary for one month from two queries. The money totals and the reconciled
 * count come from the bank-movement ledger summary, and the pending count comes from the invoice
 * listing filtered to processing statuses.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

public sealed class DashboardSummaryService
{
    private readonly IBankMovementRepository _bankMovements;
    private readonly IInvoiceManagementRepository _invoices;

    public DashboardSummaryService(
        IBankMovementRepository bankMovements,
        IInvoiceManagementRepository invoices)
    {
        _bankMovements = bankMovements;
        _invoices = invoices;
    }

    public async Task<DashboardSummary> GetAsync(
        string tenantId,
        string userId,
        int year,
        int month,
        CancellationToken ct)
    {
        BankMovementPeriodSummary periodSummary = await _bankMovements
            .GetPeriodSummaryFromLedgerAsync(tenantId, year, month, ct)
            .ConfigureAwait(false);
        // Only Total is read, so a page size of one keeps the fetched rows to a minimum. The
        // userId parameter feeds neither query: this filter gets an empty UserId, and the ledger
        // summary takes only tenant, year and month.
        InvoiceListPage pendingDocumentsPage = await _invoices
            .ListPagedAsync(
                new InvoiceListFilter
                {
                    TenantId = tenantId,
                    UserId = string.Empty,
                    Year = year,
                    Month = month,
                    Page = 1,
                    PageSize = 1,
                    Statuses = InvoiceFileLifecycle.ProcessingStatuses
                },
                ct)
            .ConfigureAwait(false);

        return new DashboardSummary
        {
            Year = year,
            Month = month,
            RevenueAbs = periodSummary.RevenueAbs,
            ExpenseAbs = periodSummary.ExpenseAbs,
            Balance = periodSummary.Balance,
            DeductibleVatAbs = periodSummary.DeductibleVatAbs,
            ReconciledItemsCount = periodSummary.ReconciledItemsCount,
            PendingDocumentsCount = pendingDocumentsPage.Total
        };
    }
}
