using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// One tenant holds at most one open closure; TryOpenAsync returns the existing one instead of
/// creating a second.
/// </summary>
public interface ITenantClosureRepository
{
    /// <summary>
    /// Lifecycle read; TryFinalizeAsync still checks 'closed' inside its own transaction, so this
    /// value must not gate irreversible work.
    /// </summary>
    Task<TenantClosureState> GetStateAsync(string tenantId, CancellationToken ct);

    /// <summary>The single open closure, or null when none exists.</summary>
    Task<TenantClosure> GetOpenAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Atomic open-with-snapshot: lock the tenant row (serializes concurrent
    /// owners exactly like the invitation cap), then INSERT open + snapshot +
    /// lifecycle WHERE NOT EXISTS (status in open, closed) — the FOR UPDATE
    /// alone never serializes two first-time opens (no row to lock;
    /// SERIALIZABLE abort seen in the invitation proof). Returns the created
    /// or existing open closure (one transaction either way), null when the
    /// tenant does not exist.
    /// </summary>
    Task<TenantClosure> TryOpenAsync(
        string tenantId, string requestedByUserId, string reason,
        DateTimeOffset nowUtc, DateTimeOffset reactivateUntilUtc,
        CancellationToken ct);

    /// <summary>Upsert one workflow-step value; false unless the open
    /// closure exists in the tenant.</summary>
    Task<bool> TrySetStepAsync(Guid closureId, string key, string jsonValue, CancellationToken ct);

    /// <summary>One transaction: reject+delete pending invitations named for
    /// a tenant email that would now collide with an ACTIVE membership,
    /// delete ended suppression holds, drop the snapshot, set the closure
    /// reactivated_utc and the tenant back to 'active'. False when the open
    /// closure does not exist.</summary>
    Task<bool> TryReactivateAsync(
        Guid closureId, string tenantId, string reactivatedByUserId, DateTimeOffset nowUtc,
        CancellationToken ct);

    /// <summary>Closures whose retention finishes within the window — the
    /// engine's lookahead notification contract (still-open only), at most
    /// <paramref name="limit"/> rows.</summary>
    Task<IReadOnlyList<TenantClosure>> ListOpenEndingWithinAsync(
        DateTimeOffset nowUtc, TimeSpan window, int limit, CancellationToken ct);

    /// <summary>Open closures whose retention has elapsed (finalize
    /// candidates; a reactivated tenant no longer shows as closed), at most
    /// <paramref name="limit"/> rows.</summary>
    Task<IReadOnlyList<TenantClosure>> ListExpiredOpenAsync(
        DateTimeOffset nowUtc, int limit, CancellationToken ct);

    /// <summary>
    /// The irreversibility boundary, one transaction: open page + clients
    /// resolved against the snapshots (audit/domain), then audited cascading
    /// principal removal and deletion of every transactional and derived row,
    /// the base asset, memberships, invitations, onboarding links, the safe
    /// tenant_feature audience, suppression, closure and tenant rows.
    /// Returns false with NOTHING removed when the tenant is not 'closed' or
    /// the closure has been reactivated, so a concurrent client transaction
    /// can never lose a committed row to the sweep.</summary>
    Task<bool> TryFinalizeAsync(
        Guid closureId, string tenantId, DateTimeOffset nowUtc,
        CancellationToken ct);
}
