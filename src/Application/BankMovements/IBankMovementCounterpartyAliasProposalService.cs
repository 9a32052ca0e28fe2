/*
 * Turns a draft into a counterparty alias proposal asynchronously, and the token lets the caller
 * cancel the attempt.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public interface IBankMovementCounterpartyAliasProposalService
{
    Task<BankMovementCounterpartyAliasProposal> TryProposeAsync(
        BankMovementCounterpartyAliasProposalDraft draft,
        CancellationToken ct);
}
