/*
 * Immutable outcome of one action: an overall status plus a result for each item, with a nullable
 * Type.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantActionExecutionResult(
    string ActionId,
    AssistantActionType? Type,
    AssistantActionStatus Status,
    IReadOnlyList<AssistantActionItemResult> Items);
