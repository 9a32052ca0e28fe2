/*
 * Immutable proposal for an assistant action, listing affected entities, impact, preconditions,
 * expiry, evidence source ids, whether confirmation is required, and a proposal token.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantActionProposal(
    string ActionId,
    AssistantActionType Type,
    string Description,
    IReadOnlyList<AssistantActionAffectedEntity> AffectedEntities,
    AssistantActionImpact Impact,
    IReadOnlyList<AssistantActionPrecondition> Preconditions,
    bool RequiresConfirmation,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<string> EvidenceSourceIds,
    string ProposalToken);
