/*
 * Summarises a tenant's bank movements for one year and month, optionally limited to a single
 * financial account.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IBankMovementLedgerSummaryRepository
{
    Task<BankMovementPeriodSummary> GetPeriodSummaryAsync(
        string tenantId,
        int year,
        int month,
        Guid? financialAccountId,
        CancellationToken ct);
}
