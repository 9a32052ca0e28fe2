/*
 * Immutable conversation record scoped by accounting and client tenant, holding its creator,
 * timestamps and message count.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantConversation(
    Guid Id,
    string AccountingTenantId,
    string ClientTenantId,
    string CreatedByUserId,
    string Title,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset LastMessageUtc,
    int MessageCount);
