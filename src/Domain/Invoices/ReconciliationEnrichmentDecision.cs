/*
 * A decision about one field of a target entity: the action, current and proposed values as JSON,
 * a reason, and a source confidence band and summary.
 */
namespace PririVel.Domain.Invoices;

public sealed class ReconciliationEnrichmentDecision
{
    public string FieldName { get; set; } = string.Empty;
    public string TargetEntityType { get; set; } = string.Empty;
    public Guid TargetEntityId { get; set; }
    /// <summary>
    /// Starts as skipped until another action is assigned.
    /// </summary>
    public ReconciliationEnrichmentDecisionAction Action { get; set; } = ReconciliationEnrichmentDecisionAction.skipped;
    public string? CurrentValueJson { get; set; }
    public string? ProposedValueJson { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "legacy_or_unknown_source" when no band is given.
    /// </summary>
    public string SourceConfidenceBand { get; set; } = "legacy_or_unknown_source";
    public string SourceSummary { get; set; } = string.Empty;
}
