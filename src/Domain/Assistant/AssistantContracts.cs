namespace PririVel.Domain.Assistant;

// Contratos puros del Asistente Fiscal: aquí no hay I/O, ni claves, ni acceso a datos.
// Solo define el contrato de entrada/salida y las fuentes citadas.

public sealed record AssistantOfficialSource(
    string RuleCode,
    int Version,
    string Authority,
    string Document,
    string Reference,
    string Url,
    string ValidFrom,
    string? ValidTo,
    string LastVerifiedAt,
    bool RequiresProfessionalJudgment);

/// <summary>
/// Official and Document default to null; ClientTenantId is required even when Official is set.
/// </summary>
public sealed record AssistantSource(
    string Id,
    AssistantSourceType Type,
    string Label,
    string ClientTenantId,
    DateTimeOffset? RelevantDateUtc = null,
    AssistantOfficialSource? Official = null,
    AssistantDocumentEvidence? Document = null);

public sealed record AssistantTurn(AssistantTurnRole Role, string Text);

/// <summary>
/// Only Question is required; the client, year, month, History context and an already decided Plan all default to null.
/// </summary>
public sealed record AssistantRequest(
    string Question,
    string? ContextClientTenantId = null,
    int? ContextYear = null,
    int? ContextMonth = null,
    IReadOnlyList<AssistantTurn>? History = null,
    AssistantPlan? Plan = null);

// Resultado de la interpretación de una pregunta: la herramienta elegida o el motivo por el que no se admite.
public sealed record AssistantIntent(
    AssistantTool? Tool,
    AssistantUnsupportedReason UnsupportedReason = AssistantUnsupportedReason.None,
    int? Year = null,
    int? Month = null)
{
    /// <summary>
    /// Always sets the reason to None, so a chosen tool never carries an unsupported reason.
    /// </summary>
    public static AssistantIntent Of(AssistantTool tool, int? year = null, int? month = null) =>
        new(tool, AssistantUnsupportedReason.None, year, month);

    /// <summary>
    /// Always yields a null Tool with null Year and Month, so callers detect an unsupported
    /// question by Tool being null and the reason not being None.
    /// </summary>
    public static AssistantIntent Unsupported(AssistantUnsupportedReason reason) =>
        new(null, reason, null, null);
}
