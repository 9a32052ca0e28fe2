using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>One conversation list entry, decorated with the operator-facing client name.</summary>
public sealed record AssistantConversationSummary(AssistantConversation Conversation, string? ClientName);

/// <summary>A deterministic page of the caller's conversations. HasMore is pagination, never evidence.</summary>
public sealed record AssistantConversationPage(
    IReadOnlyList<AssistantConversationSummary> Items,
    bool HasMore);

/// <summary>One bounded transcript message. Persisted user content is only ever shown to its owner.</summary>
public sealed record AssistantConversationMessage(
    Guid Id,
    int SequenceNo,
    AssistantMessageRole Role,
    string Content,
    DateTimeOffset CreatedUtc,
    string? AnswerKind,
    string? EvidenceState,
    bool Withheld);
