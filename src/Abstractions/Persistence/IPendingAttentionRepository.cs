namespace PririVel.Abstractions.Persistence;

/// <summary>Pending-attention counter + per-ACTOR view marker
/// (migration 085). The counter is persisted cross-system transaction
/// progress, so it is only meaningful for a persistent actor: the
/// authenticated (tenant,user) or a paired device client.</summary>
public interface IPendingAttentionRepository
{
    /// <summary>Active attention items only: pending + approved_waiting_upload
    /// (the packet invariant). Zero grants, zero enforcement.</summary>
    Task<int> CountActiveAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>Last-viewed instant, null when the actor never opened the
    /// modal.</summary>
    Task<DateTimeOffset?> GetLastViewedUtcAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>Durable per-actor upsert; never decreases the stored value;
    /// false when that actor's derived table is missing (no client redesign —
    /// the caller treats the marker as best-effort, mirroring tenant
    /// settings). `nowUtc` is forced UTC.</summary>
    Task<bool> RecordViewedAsync(string tenantId, string userId, DateTimeOffset nowUtc, CancellationToken ct);
}
