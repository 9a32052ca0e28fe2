/*
 * Records an enrichment of one field for a movement line within a tenant, holding the action as
 * text, the target and optional source entity, before and after values as JSON, a reason, a
 * deduplication key and creator details.
 */
namespace PririVel.Domain.Invoices;

public sealed class ReconciliationEnrichmentEvent
{
    /// <summary>
    /// Nullable, so an event can be built before it has an id.
    /// </summary>
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid MovementLineId { get; set; }
    public Guid? InvoiceFileId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    /// <summary>
    /// Plain text here, while the decision type holds the action as an enum.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public string TargetEntityType { get; set; } = string.Empty;
    public Guid TargetEntityId { get; set; }
    public string? SourceEntityType { get; set; }
    public Guid? SourceEntityId { get; set; }
    public string? SourceOrigin { get; set; }
    public decimal? SourceConfidence { get; set; }
    public string? BeforeValueJson { get; set; }
    public string? AfterValueJson { get; set; }
    public string? DecisionReason { get; set; }
    /// <summary>
    /// Starts empty and must be set by whoever builds the event.
    /// </summary>
    public string DedupKey { get; set; } = string.Empty;
    public string? CreatedByUserId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
}
