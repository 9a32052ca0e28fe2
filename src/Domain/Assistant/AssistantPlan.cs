namespace PririVel.Domain.Assistant;

/// <summary>
/// A complete, typed answer plan: the single selected use case
/// (<see cref="AssistantPlanIntent"/>) and its bounded list of typed reads.
/// The model designated the intent in its routing decision; the catalog
/// derives scopes and allowed tools from it. The
/// <see cref="AssistantPlanCatalog.AllowsMultipleReads">chained
/// investigation</see> intent may carry several reads in one order, each run
/// in sequence through the SAME validation; other intents carry exactly one.
/// The legacy <see cref="FromIntent"/> path still builds a deprecated
/// single-tool plan.
/// </summary>
public sealed record AssistantPlan(
    AssistantPlanIntent Intent,
    IReadOnlyList<AssistantReadStep> Reads)
{
    /// <summary>
    /// Builds a one-read plan from a routing decision that names a single tool; returns null when
    /// no tool was named or the value is not a defined AssistantTool.
    /// </summary>
    public static AssistantPlan? FromIntent(AssistantIntent intent)
    {
        // Enum.IsDefined is needed because an out-of-range integer casts to AssistantTool without
        // error and would otherwise reach the switch.
        if (intent.Tool is not { } tool
            || !Enum.IsDefined(typeof(AssistantTool), tool))
        {
            // A null plan means the routing decision carried no usable tool.
            return null;
        }

        // Each tool maps to exactly one plan intent and one fixed scope. Tools that ScopesFor also
        // allows at SelectedClient, such as GetProcessingFailures, always get Portfolio here.
        var (planIntent, scope) = tool switch
        {
            AssistantTool.GetPortfolioAttention => (
                AssistantPlanIntent.PortfolioAttention,
                AssistantReadScope.Portfolio),
            AssistantTool.GetBusinessAttention => (
                AssistantPlanIntent.ClientAttention,
                AssistantReadScope.SelectedClient),
            AssistantTool.GetProcessingFailures => (
                AssistantPlanIntent.ProcessingFailures,
                AssistantReadScope.Portfolio),
            AssistantTool.GetOutstandingDocumentRequests => (
                AssistantPlanIntent.OutstandingDocumentRequests,
                AssistantReadScope.Portfolio),
            AssistantTool.GetBusinessReadiness => (
                AssistantPlanIntent.ClientReadiness,
                AssistantReadScope.SelectedClient),
            AssistantTool.SearchAccountingKnowledge => (
                AssistantPlanIntent.ExplainFiscalRule,
                AssistantReadScope.Global),
            AssistantTool.SearchClientDocumentEvidence => (
                AssistantPlanIntent.FindClientDocuments,
                AssistantReadScope.SelectedClient),
            AssistantTool.CorrelateEFaturaWithDocuments => (
                AssistantPlanIntent.InvestigateEFaturaDocuments,
                AssistantReadScope.SelectedClient),
            AssistantTool.CorrelateDocumentsWithBankMovements => (
                AssistantPlanIntent.InvestigateDocumentMovements,
                AssistantReadScope.SelectedClient),
            AssistantTool.ProposeDocumentReminder => (
                AssistantPlanIntent.ActSendDocumentReminder,
                AssistantReadScope.SelectedClient),
            AssistantTool.ProposeReprocessFailedDocuments => (
                AssistantPlanIntent.ActReprocessFailedDocuments,
                AssistantReadScope.SelectedClient),
            // Historical / user-activity use cases.
            AssistantTool.GetPortfolioSummary => (
                AssistantPlanIntent.PortfolioSummary,
                AssistantReadScope.Portfolio),
            AssistantTool.GetPortfolioDocumentActivity => (
                AssistantPlanIntent.PortfolioDocumentActivity,
                AssistantReadScope.Portfolio),
            AssistantTool.GetPortfolioProcessingUsage => (
                AssistantPlanIntent.PortfolioProcessingUsage,
                AssistantReadScope.Portfolio),
            AssistantTool.GetPortfolioUserActivity => (
                AssistantPlanIntent.PortfolioUserActivity,
                AssistantReadScope.Portfolio),
            AssistantTool.GetBusinessHistory => (
                AssistantPlanIntent.InvestigateClientHistory,
                AssistantReadScope.SelectedClient),
            _ => throw new ArgumentOutOfRangeException(
                nameof(intent), tool, "Unsupported assistant tool.")
        };

        // The legacy path only ever carries Year and Month. Every other filter stays at its
        // default, so the step's EffectiveFilters always equals these two values.
        return new AssistantPlan(planIntent, new[]
        {
            new AssistantReadStep(tool, scope, new AssistantReadFilters(
                Year: intent.Year,
                Month: intent.Month))
        });
    }
}
