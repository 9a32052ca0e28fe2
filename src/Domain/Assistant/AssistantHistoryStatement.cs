/*
 * A statement kind and code, citing supporting fact keys.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantHistoryStatement(
    AssistantStatementKind Kind,
    string Code,
    IReadOnlyList<string> SupportingFactKeys);
