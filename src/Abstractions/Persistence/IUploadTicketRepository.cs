using PririVel.Domain.Uploads;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Tickets are identified by a secret hash, and per-user creation is capped while concurrent
/// workers claim tickets under leases.
/// </summary>
public interface IUploadTicketRepository
{
    /// <summary>
    /// Serializes ticket creation for one user. Ticket creation is rare
    /// (explicit trigger only), so an exclusive parent-row lock is the
    /// simplest correct serializer for the pending cap.
    /// </summary>
    Task LockUserAsync(string userId, CancellationToken ct);

    /// <summary>Unexpired, uncompleted tickets held by this user.</summary>
    Task<int> CountPendingAsync(string userId, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Insert only after LockUserAsync and CountPendingAsync in the same transaction; without the
    /// lock, two creates can both pass the pending cap.
    /// </summary>
    Task InsertAsync(UploadTicketRecord ticket, CancellationToken ct);

    /// <summary>
    /// Atomic claim: completed_utc stays NULL on a claim (only recovery sets
    /// it), available (never leased) or expired tickets are takable; the
    /// conditional UPDATE returns null when another worker holds it or the
    /// ticket is terminal.
    /// </summary>
    Task<UploadTicketRecord> TryClaimAsync(
        string secretHash,
        Guid leaseToken,
        DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresUtc,
        CancellationToken ct);

    /// <summary>Locks the ticket row; null when unknown, revoked or expired.</summary>
    Task<UploadTicketRecord> FindBySecretHashAsync(string secretHash, CancellationToken ct);

    /// <summary>
    /// Verified success, lease-guarded: only the current lease holder may
    /// complete. Separate from secret-holder validation on purpose.
    /// </summary>
    Task<bool> CompleteAsync(
        Guid id,
        Guid leaseToken,
        string fingerprint,
        string resourceId,
        string technicalStatus,
        DateTimeOffset nowUtc,
        CancellationToken ct);

    /// <summary>
    /// Lease-guarded, COMMITTED release: the holder hands the ticket back to
    /// whatever leases/expiry say, provided it has no terminal evidence.
    /// This is the duplicate/already-committed path on PostgreSQL — the
    /// scanner's in-memory reports are deliberately thrown away on that
    /// path, so without it every duplicate retry would leave the normal
    /// lease window to be killed by recovery's terminal report.
    /// </summary>
    Task<bool> ReleaseAsync(Guid id, Guid leaseToken, CancellationToken ct);

    /// <summary>Owner read surface — never returns a reusable secret.</summary>
    Task<UploadTicketRecord> GetForOwnerAsync(Guid id, string userId, CancellationToken ct);

    /// <summary>
    /// Only the owning user can revoke; returns false when the ticket is not theirs or is unknown.
    /// </summary>
    Task<bool> RevokeAsync(Guid id, string userId, CancellationToken ct);

    /// <summary>
    /// Hygiene only: deletes rows already expired and incomplete. Completed
    /// rows are retained permanently (receipt of a verified upload), bounded
    /// by the pending cap per user.
    /// </summary>
    Task<int> PurgeAsync(DateTimeOffset expiredBeforeUtc, CancellationToken ct);
}
