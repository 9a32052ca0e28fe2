/*
 * Evaluates one deduplication request for bank-statement movements and returns a result record
 * describing the outcome.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementMovementDeduplicationService
    {
        Task<BankStatementMovementDeduplicationResult> EvaluateAsync(
            BankStatementMovementDeduplicationRequest request,
            CancellationToken ct);
    }
}
