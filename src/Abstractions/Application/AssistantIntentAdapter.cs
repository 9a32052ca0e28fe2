using PririVel.Application.Assistant;
using PririVel.Domain.Assistant;
namespace PririVel.Abstractions.Application;

/// <summary>
/// Thrown when the provider could not produce a trustworthy structured answer.
/// <see cref="StatusCode"/> is carried so an operator can tell an API-key/pricing problem
/// apart from a transient 5xx.
/// </summary>
public sealed class AiProviderUnavailableException : Exception
{
    /// <summary>
    /// Null when the failure carried no HTTP status, for example a malformed or untrustworthy
    /// response.
    /// </summary>
    public int? StatusCode { get; }

    public AiProviderUnavailableException(string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner) => StatusCode = statusCode;
}

/// <summary>
/// The model-backed resolver. It asks the provider for an <see cref="AssistantIntent"/>.
/// </summary>
public interface IAssistantIntentModel
{
    Task<AssistantIntent?> ResolveAsync(AssistantIntentModelInput input, CancellationToken ct);

    /// <summary>
    /// Returns a plan for one question; by default the single-step question →
    /// <see cref="AssistantIntent"/> result is wrapped, so existing adapters need no change.
    /// </summary>
    async Task<AssistantPlan?> PlanAsync(AssistantIntentModelInput input, CancellationToken ct)
    {
        // The default plan is built from the single resolved intent, so overriding only
        // ResolveAsync still yields a working plan.
        var intent = await ResolveAsync(input, ct);
        // A null intent stays null rather than becoming an empty plan, so callers can tell "no
        // answer" from "nothing to do".
        return intent is null ? null : AssistantPlan.FromIntent(intent);
    }

    /// <summary>
    /// Plans one question for the orchestrator: the provider's plan, or null when it gave none (the
    /// orchestrator then fails closed).
    /// </summary>
    async Task<AssistantPlanDecision?> TryPlanAsync(
        string accountingTenantId,
        string actorUserId,
        string question,
        IReadOnlyList<AssistantTurn> history,
        bool hasContextClient,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        var plan = await PlanAsync(
            new AssistantIntentModelInput(question, history, hasContextClient, Today: DateOnly.FromDateTime(nowLisbon.DateTime)), ct);
        return plan is null ? null : new AssistantPlanDecision(plan);
    }
}

/// <summary>
/// Today is optional; when null the model has no fixed reference date for relative periods.
/// </summary>
public sealed record AssistantIntentModelInput(
    string Question,
    IReadOnlyList<AssistantTurn> History,
    bool HasContextClient,
    bool HasContextPeriod = false,
    DateOnly? Today = null);

public sealed record AssistantNarrationInput(
    string Question,
    AssistantAnswerKind AnswerKind,
    IReadOnlyList<AssistantNarrationFact> Facts)
{
    /// <summary>
    /// Defaults to empty arrays, never null, so narrators can enumerate these without checks when a
    /// caller omits them.
    /// </summary>
    public IReadOnlyList<AssistantNarrationRule> Rules { get; init; } = Array.Empty<AssistantNarrationRule>();
    public IReadOnlyList<string> MissingInputs { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One already-computed fact of an answer, as a label/value pair; the client is referenced
/// by its alias.
/// </summary>
public sealed record AssistantNarrationFact(string Label, string Value, string ClientAlias);
