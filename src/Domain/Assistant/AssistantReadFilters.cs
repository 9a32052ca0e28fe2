using PririVel.Domain.Invoices;

namespace PririVel.Domain.Assistant;

/// <summary>
/// Bounded filters a plan tool understands. Every field defaults sensibly
/// and values are clamped at the data-layer boundary, so malformed model
/// output never widens the query.
/// </summary>
public sealed record AssistantReadFilters(
    int? Year = null,
    int? Month = null,
    DocumentEvidenceSelectors? Documents = null,
    AssistantUsageWindow? Window = null,
    AssistantHistoryFocus? Focus = null,
    int? HistoryPeriods = null);
