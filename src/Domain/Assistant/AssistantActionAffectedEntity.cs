/*
 * Immutable record that pairs an entity kind with a client name and a count.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantActionAffectedEntity(
    AssistantActionEntityKind Kind,
    string ClientName,
    int Count);
