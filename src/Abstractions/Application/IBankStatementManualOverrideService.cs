/*
 * Applies a manual override to bank-statement data from one request record and returns the
 * outcome.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementManualOverrideService
    {
        Task<BankStatementManualOverrideResult> ApplyAsync(
            BankStatementManualOverrideRequest request,
            CancellationToken ct);
    }
}
