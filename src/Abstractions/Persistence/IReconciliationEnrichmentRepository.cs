using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Read/append seam over the append-only reconciliation_enrichment_events
/// authoritative evidence log. The table is locked three ways
/// (surrogate PK, unique replay key, REVOKE where-only UPDATE/DELETE);
/// nothing here reads the derived invoice materialization — that
/// assembly belongs to the executor slice behind the pinned
/// event→materialization mapping contract.
/// </summary>
public interface IReconciliationEnrichmentRepository
{
    /// <summary>Ordered event history for one observation (tenant-scoped).</summary>
    Task<IReadOnlyList<ReconciliationEnrichmentEvent>> ListByMovementAsync(
        string tenantId, Guid movementLineId, CancellationToken ct);

    /// <summary>Append one event and return the surrogate-keyed record with
    /// the DB-assigned sequence_number (the pinned append ordering). Emits the
    /// record's accounting-measured SuccessEvidence as the earliest proven
    /// stage of the route path the service declared (bounded
    /// observability); nested in the pinned flow's accounting span, else a
    /// transaction-owning curated flow applies it.</summary>
    Task<ReconciliationEnrichmentEvent> AppendAsync(
        ReconciliationEnrichmentEvent enrichmentEvent, CancellationToken ct);

    /// <summary>True when the tenant already holds an applied event (status=1)
    /// for this TARGET entity under a DIFFERENT movement line — the
    /// same-target/different-observation conflict predicate, read by
    /// the pass-through resolve and the 3g executor.</summary>
    Task<bool> ExistsAppliedEventForTargetAsync(
        string tenantId, string targetEntityType, Guid targetEntityId,
        Guid excludingMovementLineId, CancellationToken ct);
}
