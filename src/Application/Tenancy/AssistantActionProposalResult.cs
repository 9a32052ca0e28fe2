using PririVel.Domain.Assistant;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Result of proposing an assistant action, with the proposal when there is one.
/// </summary>
public sealed record AssistantActionProposalResult(
    AssistantActionProposalOutcome Outcome,
    AssistantActionProposal? Proposal,
    string? ClientName,
    string? NothingToDoReason = null);
