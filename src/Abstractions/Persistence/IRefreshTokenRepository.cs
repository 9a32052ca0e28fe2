using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Tokens form families; only hashes are stored, and reuse of a rotated token revokes the whole
/// family.
/// </summary>
public interface IRefreshTokenRepository
{
    /// <summary>
    /// Inserts a token whose hash and family id drive RotateAsync and RevokeFamilyAsync.
    /// </summary>
    Task InsertAsync(RefreshTokenRecord record, CancellationToken ct);

    /// <summary>
    /// Rotate atomically: the presented (hashed) token must be active; it is
    /// marked rotated and replaced by the given successor. If the token was
    /// already rotated, the whole family is revoked (reuse detection) and null
    /// is returned. Returns null when the token is unknown/expired/revoked.
    ///
    /// Invariant: exactly one caller consumes a confidential token — SELECT
    /// <c>· FOR UPDATE</c> under READ COMMITTED, revocation/replacement checked
    /// on the locked row.
    /// </summary>
    Task<RefreshTokenRecord> RotateAsync(
        string tokenHash,
        Guid successorId,
        string successorHash,
        DateTimeOffset nowUtc,
        TimeSpan slidingWindow,
        CancellationToken ct);

    /// <summary>
    /// Read without the row lock RotateAsync takes, so it must not be used to decide whether a
    /// token may be rotated.
    /// </summary>
    Task<RefreshTokenRecord> FindAsync(string tokenHash, CancellationToken ct);

    /// <summary>Revokes a token and everything descended from its family (logout/reuse).</summary>
    Task<int> RevokeFamilyAsync(Guid familyId, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Revokes every token of the user across all families; returns the number of rows changed, so
    /// zero means nothing was active.
    /// </summary>
    Task<int> RevokeAllForUserAsync(string userId, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Purges a user's tokens (post-revoke hygiene). <paramref name="rotatedRetention"/> is the
    /// reuse-detection window: an ALREADY-ROTATED token is kept that long past rotation so a
    /// stale-copy reuse stays detectable (and future-dated chain members can't be purged
    /// prematurely by expires_utc alone); pass TimeSpan.Zero to purge all expired rows.
    /// </summary>
    Task PurgeAsync(string userId, DateTimeOffset nowUtc, TimeSpan rotatedRetention, CancellationToken ct);
}
