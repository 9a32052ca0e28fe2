/*
 * Reads, upserts and deletes rows of the document_entity_tags table through Dapper, using the
 * connection and transaction of an injected unit of work so each command joins whatever
 * transaction that unit has open. Enums are sent as their member names through ToString and read
 * back by casting the columns to text, so the database labels must match the C# enum names. A tag
 * is identified by tenant, entity type, entity id, tag type and tag key, and the upsert relies on
 * that combination being unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed class DocumentEntityTagRepository : IDocumentEntityTagRepository
{
    /// <summary>
    /// The unit of work supplies both connection and transaction; this class never opens, commits
    /// or disposes either.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public DocumentEntityTagRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<DocumentEntityTag>> ListByEntityAsync(
        string tenantId,
        DocumentEntityType entityType,
        Guid entityId,
        CancellationToken ct)
    {
        // Aliases map snake_case columns onto the entity's property names, and the text casts let
        // Dapper map the enum-typed columns from their label strings; rows come back sorted by tag
        // type, then key.
        const string sql = @"
SELECT
    id AS Id,
    tenant_id AS TenantId,
    entity_type::text AS EntityType,
    entity_id AS EntityId,
    tag_type::text AS TagType,
    tag_key AS TagKey,
    tag_value AS TagValue,
    tag_normalized AS TagNormalized,
    tag_source::text AS TagSource,
    confidence AS Confidence,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM document_entity_tags
WHERE tenant_id = @TenantId
  AND entity_type = @EntityType
  AND entity_id = @EntityId
ORDER BY tag_type, tag_key;";

        var rows = await _uow.Connection.QueryAsync<DocumentEntityTag>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    EntityType = entityType.ToString(),
                    EntityId = entityId
                },
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        // Copies the query result into a List to satisfy the read-only list return type.
        return rows.ToList();
    }

    public async Task<IReadOnlyList<DocumentEntityTag>> ListByEntityIdsAsync(
        string tenantId,
        DocumentEntityType entityType,
        IReadOnlyList<Guid> entityIds,
        CancellationToken ct)
    {
        // An empty id list returns a shared empty array without a database round trip.
        if (entityIds.Count == 0)
            return Array.Empty<DocumentEntityTag>();

        // ANY takes the whole id array as a single PostgreSQL array parameter, so one query serves
        // any number of entities; sorting by entity id first keeps each entity's tags contiguous.
        const string sql = @"
SELECT
    id AS Id,
    tenant_id AS TenantId,
    entity_type::text AS EntityType,
    entity_id AS EntityId,
    tag_type::text AS TagType,
    tag_key AS TagKey,
    tag_value AS TagValue,
    tag_normalized AS TagNormalized,
    tag_source::text AS TagSource,
    confidence AS Confidence,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM document_entity_tags
WHERE tenant_id = @TenantId
  AND entity_type = @EntityType
  AND entity_id = ANY(@EntityIds)
ORDER BY entity_id, tag_type, tag_key;";

        var rows = await _uow.Connection.QueryAsync<DocumentEntityTag>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    EntityType = entityType.ToString(),
                    EntityIds = entityIds.ToArray()
                },
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        return rows.ToList();
    }

    public async Task<DocumentEntityTag> UpsertAsync(DocumentEntityTag tag, CancellationToken ct)
    {
        // The id and timestamps are not inserted, so the table provides them. On a key clash the
        // existing row keeps its id, creator and created_utc, while value, normalized form,
        // source, confidence and updater are overwritten and updated_utc is reset to now().
        // RETURNING yields the stored row on both the insert path and the update path.
        const string sql = @"
INSERT INTO document_entity_tags
(
    tenant_id,
    entity_type,
    entity_id,
    tag_type,
    tag_key,
    tag_value,
    tag_normalized,
    tag_source,
    confidence,
    created_by_user_id,
    updated_by_user_id
)
VALUES
(
    @TenantId,
    @EntityType,
    @EntityId,
    @TagType,
    @TagKey,
    @TagValue,
    @TagNormalized,
    @TagSource,
    @Confidence,
    @CreatedByUserId,
    @UpdatedByUserId
)
ON CONFLICT (tenant_id, entity_type, entity_id, tag_type, tag_key)
DO UPDATE SET
    tag_value = EXCLUDED.tag_value,
    tag_normalized = EXCLUDED.tag_normalized,
    tag_source = EXCLUDED.tag_source,
    confidence = EXCLUDED.confidence,
    updated_by_user_id = EXCLUDED.updated_by_user_id,
    updated_utc = now()
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    entity_type::text AS EntityType,
    entity_id AS EntityId,
    tag_type::text AS TagType,
    tag_key AS TagKey,
    tag_value AS TagValue,
    tag_normalized AS TagNormalized,
    tag_source::text AS TagSource,
    confidence AS Confidence,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        // QuerySingleAsync expects exactly one row, which the RETURNING clause gives whether the
        // tag was inserted or updated.
        return await _uow.Connection.QuerySingleAsync<DocumentEntityTag>(
            new CommandDefinition(
                sql,
                new
                {
                    tag.TenantId,
                    EntityType = tag.EntityType.ToString(),
                    tag.EntityId,
                    TagType = tag.TagType.ToString(),
                    tag.TagKey,
                    tag.TagValue,
                    tag.TagNormalized,
                    TagSource = tag.TagSource.ToString(),
                    tag.Confidence,
                    tag.CreatedByUserId,
                    tag.UpdatedByUserId
                },
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(
        string tenantId,
        DocumentEntityType entityType,
        Guid entityId,
        DocumentTagType tagType,
        string tagKey,
        CancellationToken ct)
    {
        // All five key columns must match, so at most one tag is removed per call.
        const string sql = @"DELETE FROM document_entity_tags
WHERE tenant_id = @TenantId
  AND entity_type = @EntityType
  AND entity_id = @EntityId
  AND tag_type = @TagType
  AND tag_key = @TagKey;";

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    EntityType = entityType.ToString(),
                    EntityId = entityId,
                    TagType = tagType.ToString(),
                    TagKey = tagKey
                },
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        // False means no matching tag existed; a missing tag is reported, not thrown.
        return rows > 0;
    }
}
