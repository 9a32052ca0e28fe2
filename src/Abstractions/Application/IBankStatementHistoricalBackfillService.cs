/*
 * Runs a historical backfill of bank-statement data from one request record and returns a single
 * result.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementHistoricalBackfillService
    {
        Task<BankStatementHistoricalBackfillResult> RunAsync(
            BankStatementHistoricalBackfillRequest request,
            CancellationToken ct);
    }
}
