/*
 * Stands in for an intent model when no AI provider is configured. Intent resolution yields no
 * intent, while planning falls back to the deterministic planner.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

public sealed class NullAssistantIntentModel : IAssistantIntentModel
{
	public Task<AssistantIntent> ResolveAsync(AssistantIntentModelInput input, CancellationToken ct)
	{
		// Callers get an already completed task whose result is null, so they must handle a
		// missing intent.
		return Task.FromResult<AssistantIntent>(null);
	}

	/// <summary>
	/// Without a provider the deterministic preview plans the question (Assistant:AI providers None).
	/// </summary>
	public Task<AssistantPlanDecision?> TryPlanAsync(
		string accountingTenantId,
		string actorUserId,
		string question,
		IReadOnlyList<AssistantTurn> history,
		bool hasContextClient,
		DateTimeOffset nowLisbon,
		CancellationToken ct)
		=> Task.FromResult<AssistantPlanDecision?>(
			DeterministicAssistantPlanner.Plan(question, hasContextClient, nowLisbon, history));
}
