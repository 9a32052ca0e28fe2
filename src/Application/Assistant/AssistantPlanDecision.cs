using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// Plan chosen for an assistant question, with the reason when it is unsupported.
/// </summary>
public sealed record AssistantPlanDecision(
    AssistantPlan Plan,
    AssistantUnsupportedReason UnsupportedReason = AssistantUnsupportedReason.None);
