/*
 * Declares tenant-scoped storage for tags on document entities, read for one entity or for a batch
 * of ids of a single entity type.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IDocumentEntityTagRepository
{
    Task<IReadOnlyList<DocumentEntityTag>> ListByEntityAsync(string tenantId, DocumentEntityType entityType, Guid entityId, CancellationToken ct);
    Task<IReadOnlyList<DocumentEntityTag>> ListByEntityIdsAsync(string tenantId, DocumentEntityType entityType, IReadOnlyList<Guid> entityIds, CancellationToken ct);
    Task<DocumentEntityTag> UpsertAsync(DocumentEntityTag tag, CancellationToken ct);
    /// <summary>
    /// A tag to delete is identified by entity type, entity id, tag type and tag key.
    /// </summary>
    Task<bool> DeleteAsync(string tenantId, DocumentEntityType entityType, Guid entityId, DocumentTagType tagType, string tagKey, CancellationToken ct);
}
