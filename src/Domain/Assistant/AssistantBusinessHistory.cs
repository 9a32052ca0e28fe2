/*
 * Immutable record pairing a client's history source with a focus, derived comparisons,
 * statements, limitations and conflicts; the current state may be null.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Domain.Assistant;

public sealed record AssistantBusinessHistory(
    AccountingClientHistory Source,
    AssistantHistoryFocus Focus,
    AccountingMonthlyReadinessState? CurrentState,
    IReadOnlyList<AssistantHistoryComparison> Comparisons,
    IReadOnlyList<AssistantHistoryStatement> Statements,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<string> Conflicts)
{
    /// <summary>
    /// True when Conflicts holds at least one entry.
    /// </summary>
    public bool HasConflict => Conflicts.Count > 0;
}
