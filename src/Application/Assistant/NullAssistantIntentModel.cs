using PririVel.Abstractions.Application;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

public sealed class NullAssistantIntentModel : IAssistantIntentModel
{
	public Task<AssistantIntent> ResolveAsync(AssistantIntentModelInput input, CancellationToken ct)
	{
		// Always completes at once with a null intent, ignoring the input and cancellation token.
		return Task.FromResult<AssistantIntent>(null);
	}
}
