using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>Use-case input for asking a conversational copilot question.</summary>
public sealed record AssistantConversationAsk(
    Guid ConversationId,
    Guid ClientMessageId,
    string Question,
    string? ClientTenantId,
    int? Year,
    int? Month);

/// <summary>Use-case output: the finalized exchange, stored durably before this is returned.</summary>
public sealed record AssistantConversationAnswer(
    AssistantConversation Conversation,
    AssistantStoredMessage UserMessage,
    AssistantStoredMessage AssistantMessage,
    AssistantResponse Response,
    bool Replayed);
