using PririVel.Domain.Invoices;

namespace PririVel.Domain.Assistant;

/// <summary>
/// One *typed* read step of a planned assistant answer. What remains free
/// text is only the user's `filters`; the scope and tool are closed enums,
/// never model prose.
/// </summary>
public sealed record AssistantReadStep(
    AssistantTool Tool,
    AssistantReadScope Scope,
    AssistantReadFilters? Filters = null,
    AssistantStepInput Input = AssistantStepInput.None)
{
    /// <summary>
    /// The filters the executor actually binds: the modeled ones, or every
    /// filter defaulted. Callers record THIS so the audit always shows the
    /// filters the data layer really used.
    /// </summary>
    public AssistantReadFilters EffectiveFilters =>
        Filters ?? new AssistantReadFilters();
}
