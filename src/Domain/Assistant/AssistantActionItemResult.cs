/*
 * Immutable outcome of a single item: its id, its status and a reason code string.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantActionItemResult(
    string ItemId,
    AssistantActionItemStatus Status,
    string ReasonCode);
