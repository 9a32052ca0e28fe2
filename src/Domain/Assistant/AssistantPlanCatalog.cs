/*
 * Holds two fixed lookup tables that bound what an assistant plan may ask for: for each tool, the
 * read scopes it may run under, and for each plan intent, the tools it may call. ScopesFor and
 * AllowedTools read these tables and return an empty list for any key that is not listed, so an
 * unmapped tool or intent permits nothing. ScopeAllowed checks the tool table and then applies one
 * extra rule for a single intent. AllowsMultipleReads marks the two intents that may carry several
 * reads, and IsChainProducer marks the tools whose reads feed later steps. The tables are built
 * once when the class is first used and are only read after that, so calls need no particular
 * order.
 */
namespace PririVel.Domain.Assistant;

/// <summary>
/// For each plan intent, the tool → scope combinations NO contradictory or
/// tampered plan may exceed.
/// </summary>
public static class AssistantPlanCatalog
{
    /// <summary>
    /// Maps each tool to its allowed scopes. GetProcessingFailures and
    /// GetOutstandingDocumentRequests are the only entries with two scopes, Portfolio and
    /// SelectedClient; every other tool has exactly one. A tool that exists in the enum but is
    /// missing here gets no scope at all, so ScopeAllowed rejects it under any scope.
    /// </summary>
    private static readonly IReadOnlyDictionary<AssistantTool, AssistantReadScope[]> Scopes =
        new Dictionary<AssistantTool, AssistantReadScope[]>
        {
            [AssistantTool.GetPortfolioAttention] =
                new[] { AssistantReadScope.Portfolio },
            [AssistantTool.GetBusinessAttention] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.GetProcessingFailures] =
                new[] { AssistantReadScope.Portfolio, AssistantReadScope.SelectedClient },
            [AssistantTool.GetOutstandingDocumentRequests] =
                new[] { AssistantReadScope.Portfolio, AssistantReadScope.SelectedClient },
            [AssistantTool.GetBusinessReadiness] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.SearchAccountingKnowledge] =
                new[] { AssistantReadScope.Global },
            [AssistantTool.SearchClientDocumentEvidence] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.CorrelateEFaturaWithDocuments] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.CorrelateDocumentsWithBankMovements] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.ProposeDocumentReminder] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.ProposeReprocessFailedDocuments] =
                new[] { AssistantReadScope.SelectedClient },
            [AssistantTool.GetPortfolioSummary] =
                new[] { AssistantReadScope.Portfolio },
            [AssistantTool.GetPortfolioDocumentActivity] =
                new[] { AssistantReadScope.Portfolio },
            [AssistantTool.GetPortfolioProcessingUsage] =
                new[] { AssistantReadScope.Portfolio },
            [AssistantTool.GetPortfolioUserActivity] =
                new[] { AssistantReadScope.Portfolio },
            [AssistantTool.GetBusinessHistory] =
                new[] { AssistantReadScope.SelectedClient }
        };

    /// <summary>
    /// Maps each intent to its allowed tools. InvestigateClientReadiness lists four tools and
    /// ChainedClientReadiness lists three, matching the two intents that AllowsMultipleReads
    /// accepts; every other intent maps to a single tool. Both multi-tool entries include the two
    /// chain producers, GetProcessingFailures and GetOutstandingDocumentRequests.
    /// </summary>
    private static readonly IReadOnlyDictionary<AssistantPlanIntent, AssistantTool[]> Tools =
        new Dictionary<AssistantPlanIntent, AssistantTool[]>
        {
            [AssistantPlanIntent.PortfolioAttention] =
                new[] { AssistantTool.GetPortfolioAttention },
            [AssistantPlanIntent.ClientAttention] =
                new[] { AssistantTool.GetBusinessAttention },
            [AssistantPlanIntent.ProcessingFailures] =
                new[] { AssistantTool.GetProcessingFailures },
            [AssistantPlanIntent.OutstandingDocumentRequests] =
                new[] { AssistantTool.GetOutstandingDocumentRequests },
            [AssistantPlanIntent.ClientReadiness] =
                new[] { AssistantTool.GetBusinessReadiness },
            [AssistantPlanIntent.InvestigateClientReadiness] = new[]
            {
                AssistantTool.GetBusinessReadiness,
                AssistantTool.GetBusinessAttention,
                AssistantTool.GetOutstandingDocumentRequests,
                AssistantTool.GetProcessingFailures
            },
            [AssistantPlanIntent.FindClientDocuments] =
                new[] { AssistantTool.SearchClientDocumentEvidence },
            [AssistantPlanIntent.ExplainFiscalRule] =
                new[] { AssistantTool.SearchAccountingKnowledge },
            [AssistantPlanIntent.InvestigateEFaturaDocuments] =
                new[] { AssistantTool.CorrelateEFaturaWithDocuments },
            [AssistantPlanIntent.InvestigateDocumentMovements] =
                new[] { AssistantTool.CorrelateDocumentsWithBankMovements },
            [AssistantPlanIntent.ActSendDocumentReminder] =
                new[] { AssistantTool.ProposeDocumentReminder },
            [AssistantPlanIntent.ActReprocessFailedDocuments] =
                new[] { AssistantTool.ProposeReprocessFailedDocuments },
            [AssistantPlanIntent.PortfolioSummary] =
                new[] { AssistantTool.GetPortfolioSummary },
            [AssistantPlanIntent.PortfolioDocumentActivity] =
                new[] { AssistantTool.GetPortfolioDocumentActivity },
            [AssistantPlanIntent.PortfolioProcessingUsage] =
                new[] { AssistantTool.GetPortfolioProcessingUsage },
            [AssistantPlanIntent.PortfolioUserActivity] =
                new[] { AssistantTool.GetPortfolioUserActivity },
            [AssistantPlanIntent.ChainedClientReadiness] = new[]
            {
                AssistantTool.GetOutstandingDocumentRequests,
                AssistantTool.GetProcessingFailures,
                AssistantTool.GetBusinessReadiness
            },
            [AssistantPlanIntent.InvestigateClientHistory] =
                new[] { AssistantTool.GetBusinessHistory }
        };

    /// <summary>
    /// Returns the table's array as is. An unknown tool yields an empty list rather than null, so
    /// callers can test membership without a null check.
    /// </summary>
    public static IReadOnlyList<AssistantReadScope> ScopesFor(AssistantTool tool)
        => Scopes.TryGetValue(tool, out var scopes) ? scopes : Array.Empty<AssistantReadScope>();

    /// <summary>
    /// Uses the same lookup pattern as ScopesFor: an intent missing from Tools returns an empty
    /// list, which allows no tool.
    /// </summary>
    public static IReadOnlyList<AssistantTool> AllowedTools(AssistantPlanIntent intent)
        => Tools.TryGetValue(intent, out var tools) ? tools : Array.Empty<AssistantTool>();

    /// <summary>
    /// Only the chained investigations may order more than one typed read;
    /// this is the sole place that allows a multi-tool plan, and its steps
    /// still run through the same validation chain.
    /// </summary>
    public static bool AllowsMultipleReads(AssistantPlanIntent intent) =>
        intent == AssistantPlanIntent.InvestigateClientReadiness
        || intent == AssistantPlanIntent.ChainedClientReadiness;

    /// <summary>The tools whose reads feed a later step of a chained
    /// investigation.</summary>
    public static bool IsChainProducer(AssistantTool tool) =>
        tool is AssistantTool.GetProcessingFailures
            or AssistantTool.GetOutstandingDocumentRequests;

    /// <summary>
    /// Both checks must pass. For example, InvestigateClientReadiness with GetProcessingFailures at
    /// Portfolio passes the tool table but fails the intent rule, so the result is false. The same
    /// tool and scope under ChainedClientReadiness returns true, because only
    /// InvestigateClientReadiness is narrowed to SelectedClient.
    /// </summary>
    public static bool ScopeAllowed(
        AssistantPlanIntent intent, AssistantTool tool, AssistantReadScope scope)
    {
        // The tool-level check runs first. For a tool not in Scopes the list is empty, so Contains
        // is false for every scope.
        if (!ScopesFor(tool).Contains(scope))
        {
            // Returning here before the intent rule is applied means that rule can only narrow a
            // tool's scopes, never widen them.
            return false;
        }

        // The cross-area chained investigation is defined only over the
        // selected client; its producers carry their own scope, but the
        // intent-level scope must never be widened to Portfolio.
        return intent != AssistantPlanIntent.InvestigateClientReadiness
            || scope == AssistantReadScope.SelectedClient;
    }
}
