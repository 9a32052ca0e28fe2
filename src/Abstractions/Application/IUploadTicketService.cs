using PririVel.Domain.Uploads;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// One-time upload ticket service. The implementation
    /// is single-use, scope-bound, content-addressed; nothing in this
    /// interface persists the plaintext secret.
    ///
    /// All operations are idempotent at the response surface: re-claim after
    /// success returns null, re-acknowledge of a stale lease returns false,
    /// re-revoke is a no-op. That symmetry is the cursor’s contract — the
    /// local upload_queue treats every outcome as ack-able so a replay
    /// can’t double-act.
    /// </summary>
    public interface IUploadTicketService
    {
        /// <summary>
        /// Mints a ticket. <paramref name="kind"/> must equal
        /// <see cref="UploadTicketKind.BankStatement"/>; the
        /// <c>UploadTicketKindRejected</c> outcome covers the rest.
        /// <paramref name="delegated"/> gates the tenant-isolation check
        /// — false means <paramref name="tenantId"/> MUST equal the user’s
        /// tenant id; true means the tenancy chain decides.
        /// </summary>
        Task<UploadTicketIssueResult> IssueAsync(
            string userId,
            string tenantId,
            string kind,
            bool delegated,
            CancellationToken ct);

        /// <summary>
        /// Verifies <paramref name="secret"/> against the active row under
        /// the pepper + hash version, sets the lease, and decrements the
        /// ttl. Returns null when the secret doesn’t match an active row.
        /// </summary>
        Task<UploadTicketClaim?> ClaimAsync(string secret, CancellationToken ct);

        /// <summary>
        /// Read-only secret verification. Mirrors
        /// <see cref="ClaimAsync"/> — same hash, same prefix anchor, same
        /// status filter — but does not set the lease, burn TTL, or
        /// increment <c>attempts</c>. The picker UI uses this to discover
        /// tenant/kind before forcing a user selection, so every preview
        /// hit must be cheap and side-effect free.
        ///
        /// Returns null on the same outcomes <see cref="ClaimAsync"/> would
        /// (corrupt secret, unknown prefix, revoked / expired / used).
        /// <see cref="UploadTicketDescription.Status"/> is always
        /// <see cref="UploadTicketState.Claimed"/> on a non-null return —
        /// the SELECT filters to that status by design.
        /// </summary>
        Task<UploadTicketDescription?> DescribeAsync(
            string secret, CancellationToken ct);

        /// <summary>
        /// Marks the ticket used. The active lease token + fingerprint
        /// must match; a stale completion (lease expired, ticket
        /// re-claimed by another lease owner) returns false.
        /// </summary>
        Task<bool> CompleteAsync(
            Guid ticketId,
            Guid leaseToken,
            string? fingerprint,
            string? resourceId,
            string? technicalStatus,
            CancellationToken ct);

        /// <summary>
        /// Releases the active lease without consuming the ticket so a
        /// transient failure can be retried up to
        /// <see cref="UploadTicketDescription.RetryBudget"/> attempts.
        /// </summary>
        Task<bool> ReleaseAsync(
            Guid ticketId,
            Guid leaseToken,
            CancellationToken ct);

        /// <summary>
        /// Reads the persisted ticket state. Used by the cursor to
        /// short-circuit a doomed enqueue when status is terminal-error.
        /// </summary>
        Task<UploadTicketStatus?> GetStatusAsync(
            Guid ticketId,
            string userId,
            CancellationToken ct);

        /// <summary>
        /// Revokes an issued (unclaimed) ticket. Idempotent — a
        /// claimed/used/revoked ticket returns false without mutation.
        /// </summary>
        Task<bool> RevokeAsync(Guid ticketId, string userId, CancellationToken ct);

        /// <summary>
        /// Expires issued/claimed tickets whose window has elapsed. Designed
        /// to be called from a periodic sweep; idempotent.
        /// </summary>
        Task<int> PurgeExpiredAsync(CancellationToken ct);
    }
}
