namespace PririVel.Application.Assistant;

/// <summary>
/// Raised on an EXISTENCE-HIDING path: a submitted id that is absent OR belongs to another
/// practice/user, or a missing required report for a conversation's anchor. The concrete reason is
/// a server-side discriminator for mapping only and never appears in the response.
/// </summary>
public sealed class AssistantConversationNotAvailableException : Exception
{
    /// <summary>
    /// The message is fixed so every denial reason yields identical text, keeping absent and
    /// foreign ids indistinguishable to callers.
    /// </summary>
    public AssistantConversationNotAvailableException(AssistantConversationDenial reason) : base("Conversation not available.")
    {
        // Kept only for server-side status mapping.
        Reason = reason;
    }

    /// <summary>Server-side discriminator (404 vs 409) for mapping only; never in the response.</summary>
    public AssistantConversationDenial Reason { get; }
}
