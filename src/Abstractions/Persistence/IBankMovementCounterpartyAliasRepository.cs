/*
 * Stores bank counterparty alias rules per tenant, looked up by id or by normalized pattern plus
 * canonical counterparty, and written by upsert.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Persistence;

public interface IBankMovementCounterpartyAliasRepository
{
    /// <summary>
    /// Takes no inactive flag, whereas ListAsync lets the caller include inactive rules.
    /// </summary>
    Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListApplicableAsync(
        string tenantId,
        CancellationToken ct);

    Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListAsync(
        string tenantId,
        bool includeInactive,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasRule?> GetByFingerprintAsync(
        string tenantId,
        string normalizedPattern,
        string canonicalCounterparty,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasRule?> GetByIdAsync(
        string tenantId,
        Guid id,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasRule> UpsertAsync(
        BankMovementCounterpartyAliasRule rule,
        CancellationToken ct);
}
