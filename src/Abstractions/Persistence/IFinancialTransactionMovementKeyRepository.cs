/*
 * Declares storage for financial transaction movement keys, with batch insert and batch lookup
 * within a tenant by a list of key objects.
 */
using PririVel.Domain.Financial;

namespace PririVel.Abstractions.Persistence;

public interface IFinancialTransactionMovementKeyRepository
{
    Task<IReadOnlyList<FinancialTransactionMovementKey>> InsertAsync(
        IReadOnlyList<FinancialTransactionMovementKey> keys,
        CancellationToken ct);

    Task<IReadOnlyList<FinancialTransactionMovementKey>> GetByKeysAsync(
        string tenantId,
        IReadOnlyList<FinancialTransactionMovementKey> keys,
        CancellationToken ct);
}
