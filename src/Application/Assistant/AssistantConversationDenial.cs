using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// There is no allowing member. NotMember is 0, so a default value denies access. ConversationFull
/// is 4 here but 1 in AssistantAppendFailure, so map between them by name.
/// </summary>
public enum AssistantConversationDenial
{
    /// <summary>No such conversation — and a conversation that belongs to
    /// <i>somebody else</i> is reported the same way, because answering
    /// "exists but not yours" would itself be the leak.</summary>
    NotMember = 0,

    /// <summary>Unknown intent, a dependency outage, or anything else that also
    /// stops the same turn from being a new conversation. Nothing is stored.
    /// Deliberately a single cause: the assistant must not start telling
    /// managers WHICH capability is down, and cleanup after a mid-write outage
    /// would have to invent an outcome for a repository that never answered —
    /// so the outage fails the turn like every other uninterpretable answer.
    /// </summary>
    NotAvailable = 1,

    /// <summary>The conversation still answers when replayed, but the capability
    /// behind this very follow-up is gone — the same top-to-bottom reply a new
    /// request gets, not a failure and not an invitation to reask.</summary>
    ClientUnavailable = 2,

    /// <summary>Replaying the conversation now answers something DIFFERENT from
    /// what this client last saw. The client re-scopes and decides again —
    /// nothing halfway answers.</summary>
    ContextChanged = 3,

    /// <summary>The bound is reached; asking for a new conversation is the way forward.</summary>
    ConversationFull = 4,
}
