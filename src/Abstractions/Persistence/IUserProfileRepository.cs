using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// One profile per user; onboarding and welcome-email markers live on the same row.
/// </summary>
public interface IUserProfileRepository
{
    /// <summary>
    /// Returns null when the user has no profile row.
    /// </summary>
    Task<UserProfile> GetByUserIdAsync(string userId, CancellationToken ct);
    /// <summary>
    /// Writes the full profile; fields left unset on the object may overwrite stored values.
    /// </summary>
    Task UpsertAsync(UserProfile profile, CancellationToken ct);

    /// <summary>Whether onboarding is complete (SYNTHETIC realm marker — never a bare string literal at the caller).</summary>
    Task<bool> IsOnboardingCompleteAsync(string userId, CancellationToken ct);

    /// <summary>Whether the one-shot welcome email has ever been sent (the column IS NOT NULL is the marker; synthetic-fk is not — no column-constant).</summary>
    Task<bool> HasWelcomeEmailSentAsync(string userId, CancellationToken ct);

    /// <summary>Atomically marks the welcome email as sent (the controller gates the single caller on ONBOARDING_COMPLETE_COLUMN).</summary>
    Task MarkWelcomeEmailSentAsync(string userId, CancellationToken ct);
}
