/*
 * Reads and writes reconciliation_enrichment_events for one tenant through Dapper, on the
 * connection and transaction held by an injected unit of work, so every statement joins whatever
 * transaction the caller has open. Events are listed per movement line in creation order. They are
 * appended with deduplication on tenant and dedup key. A third query checks whether an applied
 * event already targets an entity from some other movement line. JSON columns are sent as text
 * cast to jsonb and read back cast to text.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed class ReconciliationEnrichmentRepository : IReconciliationEnrichmentRepository
{
    /// <summary>
    /// Supplies the connection and current transaction for every query; this class neither opens
    /// nor disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public ReconciliationEnrichmentRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<ReconciliationEnrichmentEvent>> ListByMovementAsync(
        string tenantId,
        Guid movementLineId,
        CancellationToken ct)
    {
        // Ordering by created_utc and then id gives a stable order even when two events share a
        // timestamp, so repeated calls list them identically.
        var rows = await _uow.Connection.QueryAsync<ReconciliationEnrichmentEvent>(
            new CommandDefinition("""
                SELECT
                    id AS Id,
                    tenant_id AS TenantId,
                    movement_line_id AS MovementLineId,
                    invoice_file_id AS InvoiceFileId,
                    field_name AS FieldName,
                    action AS Action,
                    target_entity_type AS TargetEntityType,
                    target_entity_id AS TargetEntityId,
                    source_entity_type AS SourceEntityType,
                    source_entity_id AS SourceEntityId,
                    source_origin AS SourceOrigin,
                    source_confidence AS SourceConfidence,
                    before_value_json::text AS BeforeValueJson,
                    after_value_json::text AS AfterValueJson,
                    decision_reason AS DecisionReason,
                    dedup_key AS DedupKey,
                    created_by_user_id AS CreatedByUserId,
                    created_utc AS CreatedUtc
                FROM reconciliation_enrichment_events
                WHERE tenant_id = @TenantId
                  AND movement_line_id = @MovementLineId
                ORDER BY created_utc ASC, id ASC;
                """,
                new
                {
                    TenantId = tenantId,
                    MovementLineId = movementLineId
                },
                _uow.Transaction,
                cancellationToken: ct));

        // A movement line with no events yields an empty list, not null.
        return rows.ToList();
    }

    /// <summary>
    /// Parameters bind by name from the event's own properties. Id and CreatedUtc are not inserted;
    /// their stored values come back through RETURNING.
    /// </summary>
    public async Task<ReconciliationEnrichmentEvent> AppendAsync(
        ReconciliationEnrichmentEvent enrichmentEvent,
        CancellationToken ct)
    {
        // When the tenant already has a row with the same dedup_key, nothing new is inserted and
        // only updated_utc on the existing row is refreshed. RETURNING then yields that existing
        // row with its original values, so appending the same dedup key twice returns the same Id
        // both times. DO UPDATE rather than DO NOTHING matters here: DO NOTHING returns no row on
        // conflict, and QuerySingleAsync would throw.
        return await _uow.Connection.QuerySingleAsync<ReconciliationEnrichmentEvent>(
            new CommandDefinition("""
                INSERT INTO reconciliation_enrichment_events
                (
                    tenant_id,
                    movement_line_id,
                    invoice_file_id,
                    field_name,
                    action,
                    target_entity_type,
                    target_entity_id,
                    source_entity_type,
                    source_entity_id,
                    source_origin,
                    source_confidence,
                    before_value_json,
                    after_value_json,
                    decision_reason,
                    dedup_key,
                    created_by_user_id
                )
                VALUES
                (
                    @TenantId,
                    @MovementLineId,
                    @InvoiceFileId,
                    @FieldName,
                    @Action,
                    @TargetEntityType,
                    @TargetEntityId,
                    @SourceEntityType,
                    @SourceEntityId,
                    @SourceOrigin,
                    @SourceConfidence,
                    @BeforeValueJson::jsonb,
                    @AfterValueJson::jsonb,
                    @DecisionReason,
                    @DedupKey,
                    @CreatedByUserId
                )
                ON CONFLICT (tenant_id, dedup_key)
                DO UPDATE SET
                    updated_utc = now()
                RETURNING
                    id AS Id,
                    tenant_id AS TenantId,
                    movement_line_id AS MovementLineId,
                    invoice_file_id AS InvoiceFileId,
                    field_name AS FieldName,
                    action AS Action,
                    target_entity_type AS TargetEntityType,
                    target_entity_id AS TargetEntityId,
                    source_entity_type AS SourceEntityType,
                    source_entity_id AS SourceEntityId,
                    source_origin AS SourceOrigin,
                    source_confidence AS SourceConfidence,
                    before_value_json::text AS BeforeValueJson,
                    after_value_json::text AS AfterValueJson,
                    decision_reason AS DecisionReason,
                    dedup_key AS DedupKey,
                    created_by_user_id AS CreatedByUserId,
                    created_utc AS CreatedUtc;
                """,
                enrichmentEvent,
                _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// True when any event with action 'applied' targets the given entity from a movement line
    /// other than excludingMovementLineId. Applied events on the excluded movement itself never
    /// count.
    /// </summary>
    public async Task<bool> ExistsAppliedEventForTargetAsync(
        string tenantId,
        string targetEntityType,
        Guid targetEntityId,
        Guid excludingMovementLineId,
        CancellationToken ct)
    {
        // EXISTS always produces exactly one boolean row, which is what QuerySingleAsync requires.
        return await _uow.Connection.QuerySingleAsync<bool>(
            new CommandDefinition("""
                SELECT EXISTS(
                    SELECT 1
                    FROM reconciliation_enrichment_events
                    WHERE tenant_id = @TenantId
                      AND target_entity_type = @TargetEntityType
                      AND target_entity_id = @TargetEntityId
                      AND action = 'applied'
                      AND movement_line_id <> @ExcludingMovementLineId
                );
                """,
                new
                {
                    TenantId = tenantId,
                    TargetEntityType = targetEntityType,
                    TargetEntityId = targetEntityId,
                    ExcludingMovementLineId = excludingMovementLineId
                },
                _uow.Transaction,
                cancellationToken: ct));
    }
}
