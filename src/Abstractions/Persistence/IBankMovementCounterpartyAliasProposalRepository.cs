/*
 * Stores proposed bank counterparty aliases per tenant. Proposals are listed, optionally by review
 * status, and fetched by id or by the normalized pattern plus canonical counterparty. They are
 * written by upsert and later marked reviewed.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Persistence;

public interface IBankMovementCounterpartyAliasProposalRepository
{
    Task<IReadOnlyList<BankMovementCounterpartyAliasProposal>> ListAsync(
        string tenantId,
        string? reviewStatus,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasProposal?> GetByIdAsync(
        string tenantId,
        Guid id,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasProposal?> GetByFingerprintAsync(
        string tenantId,
        string normalizedPattern,
        string canonicalCounterparty,
        CancellationToken ct);

    Task<BankMovementCounterpartyAliasProposal> UpsertAsync(
        BankMovementCounterpartyAliasProposal proposal,
        CancellationToken ct);

    /// <summary>
    /// Takes id before tenantId, the reverse of GetByIdAsync. It records the reviewer, optional
    /// notes and an optional alias rule id the proposal resolved to.
    /// </summary>
    Task<BankMovementCounterpartyAliasProposal?> MarkReviewedAsync(
        Guid id,
        string tenantId,
        string reviewStatus,
        string reviewedByUserId,
        string? reviewNotes,
        Guid? resolvedAliasRuleId,
        CancellationToken ct);
}
