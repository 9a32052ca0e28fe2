/*
 * Writes financial transactions from a create request. RepairExistingAsync takes the same request
 * plus an existing transaction id, and both methods return the same result type.
 */
using PririVel.Application.Financial;

namespace PririVel.Abstractions.Application
{
    public interface IFinancialTransactionWriteService
    {
        Task<CreateFinancialTransactionResult> CreateAsync(
            CreateFinancialTransactionRequest request,
            CancellationToken ct);

        Task<CreateFinancialTransactionResult> RepairExistingAsync(
            Guid transactionId,
            CreateFinancialTransactionRequest request,
            CancellationToken ct);
    }
}
