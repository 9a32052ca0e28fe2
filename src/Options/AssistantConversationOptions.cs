namespace PririVel.Options;

/// <summary>
/// Stored assistant conversations, bound from "Assistant:Conversations": how many messages one
/// conversation holds, how much of each answer is stored, how many earlier turns go back to the
/// provider (0 turns history off), page sizes and how long conversations are kept.
/// </summary>
public sealed class AssistantConversationOptions
{
    public int MaxMessagesPerConversation { get; set; } = 200;
    public int MaxStoredMessageCharacters { get; set; } = 8000;
    public int MaxHistoryTurns { get; set; } = 6;
    public int ConversationsPageSize { get; set; } = 20;
    public int MessagesPageSize { get; set; } = 50;
    public int RetentionDays { get; set; } = 90;

    /// <summary>Throws when a bound is out of range; MaxHistoryTurns may be 0.</summary>
    public void Validate()
    {
        // Room for one question and its answer.
        if (MaxMessagesPerConversation < 2 || MaxStoredMessageCharacters < 1 || MaxHistoryTurns < 0
            || ConversationsPageSize < 1 || MessagesPageSize < 1 || RetentionDays < 1)
        {
            throw new InvalidOperationException("Assistant:Conversations values are out of range.");
        }
    }
}
