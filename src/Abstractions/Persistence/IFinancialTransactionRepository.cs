/*
 * Declares tenant-scoped storage for financial transactions and their entries. A transaction is
 * inserted with its entries, and more entries can be added later. Transactions can be looked up by
 * id or by source type and id, and deleted by source. Classification, source identity and the
 * account of the statement movement entry can be updated, and each transaction has a repair lock.
 */
using PririVel.Domain.Financial;

namespace PririVel.Abstractions.Persistence;

public interface IFinancialTransactionRepository
{
    Task AcquireRepairLockAsync(string tenantId, Guid transactionId, CancellationToken ct);
    Task<FinancialTransaction> InsertAsync(
        FinancialTransaction transaction,
        IReadOnlyList<FinancialEntry> entries,
        CancellationToken ct);
    Task<int> InsertEntriesAsync(
        string tenantId,
        Guid transactionId,
        IReadOnlyList<FinancialEntry> entries,
        CancellationToken ct);
    Task<FinancialTransaction?> GetByIdAsync(string tenantId, Guid transactionId, CancellationToken ct);
    Task<FinancialTransaction?> GetBySourceAsync(
        string tenantId,
        string sourceType,
        string sourceId,
        CancellationToken ct);
    Task<IReadOnlyList<FinancialEntry>> ListEntriesAsync(
        string tenantId,
        Guid transactionId,
        CancellationToken ct);
    Task<int> UpdateStatementMovementEntryAccountAsync(
        string tenantId,
        Guid transactionId,
        Guid financialAccountId,
        CancellationToken ct);
    /// <summary>
    /// Changes the source type and id that GetBySourceAsync and DeleteBySourceAsync look
    /// transactions up by.
    /// </summary>
    Task<int> UpdateSourceIdentityAsync(
        string tenantId,
        Guid transactionId,
        string sourceType,
        string sourceId,
        CancellationToken ct);
    Task<int> DeleteBySourceAsync(string tenantId, string sourceType, string sourceId, CancellationToken ct);
    /// <summary>
    /// Direction and nature are required enums, while category, confidence, source, version and the
    /// reasons JSON are optional.
    /// </summary>
    Task<int> UpdateClassificationAsync(
        string tenantId,
        Guid transactionId,
        TransactionDirection direction,
        TransactionNature nature,
        string? category,
        decimal? confidence,
        string? source,
        string? version,
        string? reasonsJson,
        CancellationToken ct);
}
