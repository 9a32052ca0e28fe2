/*
 * Holds one tag on a tenant's entity, located by entity type and id, with its key, raw and
 * normalized value, source, optional confidence and audit fields.
 */
namespace PririVel.Domain.Invoices;

public sealed class DocumentEntityTag
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public DocumentEntityType EntityType { get; set; }
    public Guid EntityId { get; set; }
    public DocumentTagType TagType { get; set; }
    /// <summary>
    /// The key, value and normalized value all start as empty strings rather than null.
    /// </summary>
    public string TagKey { get; set; } = string.Empty;
    public string TagValue { get; set; } = string.Empty;
    public string TagNormalized { get; set; } = string.Empty;
    public DocumentTagSource TagSource { get; set; }
    public decimal? Confidence { get; set; }
    public string? CreatedByUserId { get; set; }
    public string? UpdatedByUserId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
