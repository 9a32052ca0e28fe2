using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>What an answer offers when the question could not be applied.</summary>
internal static class AssistantAnswerGuards
{
    /// <summary>
    /// The capability cards: the ids of the suggested questions, as "capability:{id}", leaving out
    /// those that need a client when none is selected.
    /// </summary>
    public static string[] CapabilityCards(string? clientTenantId) =>
        AssistantCapabilities.Suggestions
            .Where(s => clientTenantId is not null || !s.RequiresClient)
            .Select(s => "capability:" + s.Id)
            .ToArray();
}
