/*
 * Narrator that completes every call at once with a null narration, which callers must tolerate.
 */
using PririVel.Abstractions.Application;

namespace PririVel.Application.Assistant;

public sealed class NullAssistantNarrator : IAssistantNarrator
{
	public Task<AssistantNarration> NarrateAsync(AssistantNarrationInput input, CancellationToken ct)
	{
		return Task.FromResult<AssistantNarration>(null);
	}
}
