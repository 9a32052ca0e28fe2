using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Reset tokens are single-use; a reset is only completed through ClaimValidAsync, never by a
/// separate find followed by an update.
/// </summary>
public interface IPasswordResetRepository
{
    /// <summary>
    /// Writes a pending reset; callers wanting invalidate-previous semantics call
    /// InvalidateAllAsync for the user first.
    /// </summary>
    Task CreateAsync(string userId, string token, DateTimeOffset expiresAtUtc, CancellationToken ct);

    /// <summary>
    /// Atomic single-use claim: completes the reset row IF it is pending AND
    /// unexpired in one UPDATE; returns null when the token is unknown, already
    /// used, or expired (the caller must NOT learn which).
    /// </summary>
    Task<PasswordReset> ClaimValidAsync(string token, CancellationToken ct);

    /// <summary>Invalidates every pending reset for a user (invalidate-previous semantics).</summary>
    Task InvalidateAllAsync(string userId, CancellationToken ct);
}
