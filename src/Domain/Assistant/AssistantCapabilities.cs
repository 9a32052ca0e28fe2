namespace PririVel.Domain.Assistant;

/// <summary>
/// Token counts and cost are nullable because a provider may not report them; PartialResult and
/// ProviderCalls default to false and 0 so existing constructor calls still compile.
/// </summary>
public sealed record AssistantTelemetry(
    int ToolCalls,
    long ProviderLatencyMs,
    int? InputTokens,
    int? OutputTokens,
    decimal? EstimatedCost,
    bool NarrationUsed,
    bool NarrationRejected,
    bool NoEvidence,
    bool PartialResult = false,
    int ProviderCalls = 0);

public sealed record AssistantResponse(
    string AnswerText,
    AssistantAnswerKind AnswerKind,
    AssistantEvidenceState EvidenceState,
    IReadOnlyList<AssistantFact> Facts,
    IReadOnlyList<AssistantSource> Sources,
    IReadOnlyList<string> MissingInputs,
    bool FactsTruncated,
    AssistantTelemetry Telemetry,
    IReadOnlyList<AssistantCorrelation>? Correlations = null)
{
    /// <summary>
    /// Normalizes the positional Correlations argument so the property never exposes null: passing
    /// null or omitting it yields an empty list, while any supplied list is kept as given.
    /// </summary>
    public IReadOnlyList<AssistantCorrelation> Correlations { get; init; } =
        Correlations ?? System.Array.Empty<AssistantCorrelation>();

    // Write action proposed by the assistant. Stays null unless one is set, so a response without it
    // behaves as before. A non-null value is a PROPOSAL requiring confirmation — nothing has been executed.
    public AssistantActionProposal? ActionProposal { get; init; }

    // Follow-up questions offered after an answer. Empty by default.
    public IReadOnlyList<AssistantFollowUp> FollowUps { get; init; } = System.Array.Empty<AssistantFollowUp>();
}

/// <summary>
/// Shares its shape with AssistantSuggestion, including the RequiresClient flag marking questions
/// that need a selected client.
/// </summary>
public sealed record AssistantFollowUp(string Id, string Question, bool RequiresClient);

public sealed record AssistantSuggestion(string Id, string Question, bool RequiresClient);

// The capability catalogue of suggested questions. It is immutable and pure metadata: it executes no
// tools and touches no data. Entries with RequiresClient set are per-client questions.
public static class AssistantCapabilities
{
    /// <summary>
    /// Ids are stable keys distinct from the Portuguese question text, so wording can change
    /// without breaking lookups; each id appears once. Entries with RequiresClient true only make
    /// sense with a client selected.
    /// </summary>
    public static IReadOnlyList<AssistantSuggestion> Suggestions { get; } =
    [
        new AssistantSuggestion("portfolio-attention", "Quais clientes precisam de atenção hoje?", false),
        new AssistantSuggestion("processing-failures", "Mostra os clientes com falhas de processamento.", false),
        new AssistantSuggestion("outstanding-requests", "Que pedidos de documentos continuam por receber?", false),
        new AssistantSuggestion("client-pending", "O que está pendente neste cliente?", true),
        new AssistantSuggestion("client-readiness", "Este cliente está pronto para o fecho do mês?", true),
        new AssistantSuggestion("client-reminder", "Lembre o cliente dos documentos em falta.", true),
        new AssistantSuggestion("client-reprocess", "Reprocesse os documentos que falharam.", true),
        new AssistantSuggestion("portfolio-client-count", "Quantos clientes eu tenho?", false),
        new AssistantSuggestion("portfolio-top-uploads", "Quem mais enviou faturas este mês?", false)
    ];
}
