using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Repository contract for user + credentials + profile. Covers
/// AUTH/register, AUTH/login (RS256), AUTH/profile.
/// </summary>
public interface IUserRepository
{
    /// <summary>
    /// Returns the user by email (case-sensitive column comparison, non-deleted).
    /// </summary>
    Task<AppUser?> GetByEmailAsync(string email, CancellationToken ct);

    /// <summary>Returns the user by id (non-deleted).</summary>
    Task<AppUser?> GetByIdAsync(string id, CancellationToken ct);

    /// <summary>
    /// Inserts a new user. Duplicate email → Npgsql error 23505, the caller
    /// returns 409.
    /// </summary>
    Task CreateAsync(AppUser user, CancellationToken ct);

    /// <summary>
    /// Marks an invited user's email as confirmed (the invite token proved the
    /// link arrived). Only ever called for accounts created by the invitation
    /// flow — those never see the self-signup verification email.
    /// </summary>
    Task MarkEmailConfirmedAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Saves the first password for a user who was created without one (the
    /// invitation flow). Idempotent: <c>WHERE password IS NULL</c>, so a
    /// password that the user already chose is never overwritten.
    /// </summary>
    Task UpsertCredentialAsync(string userId, string passwordHash, CancellationToken ct);

    /// <summary>
    /// Retrieves the work-sensitive credentials (bcrypt hash).
    /// AUTH/login compares bcrypt.Verify(password, hash) before issuing the token.
    /// Null if no credential row exists for the user.
    /// </summary>
    Task<UserCredential?> GetCredentialAsync(string userId, CancellationToken ct);

    /// <summary>
    /// INSERT ... ON CONFLICT (user_id) DO UPDATE. Used by /UpdateProfile and
    /// after a register.
    /// </summary>
    Task UpsertProfileAsync(UserProfile profile, CancellationToken ct);

    /// <summary>Loads the datos fiscales of the user, or null if missing.</summary>
    Task<UserProfile?> GetProfileAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Updates just the user.name column. Used by /UpdateUsername — separate
    /// from UpsertProfileAsync which can only modify NIF/address + null-out
    /// the other fiscal columns.
    /// </summary>
    Task UpdateNameAsync(string userId, string name, CancellationToken ct);

    /// <summary>
    /// Substring search by email prefix, case-insensitive, at most <paramref name="limit"/>
    /// rows. Used by /SearchUsers to fill the "Add user" autocomplete.
    /// </summary>
    Task<IReadOnlyList<(string Id, string Email, string? Name)>> SearchByEmailAsync(string query, int limit, CancellationToken ct);

    /// <summary>
    /// Creates (or reuses) the SSO account behind a Google Sign-In invitation:
    /// users row with an OAuth identity provider and credentials without a
    /// password. A matching account is reused (its id is returned, nothing is
    /// overwritten — in particular our password is never attached to someone
    /// else's account). The account is born with its email marked confirmed:
    /// the caller has verified the Google token's email, which is the one
    /// place the invitation flow does not inherit the self-signup verification.
    /// </summary>
    Task<AppUser> CreateFromGoogleAsync(string email, string name, string? pictureUrl, CancellationToken ct);

    /// <summary>
    /// Disables or re-enables a user by id. A disabled user must be locked out of
    /// the admin portal and must not confirm as a customer — the caller is
    /// responsible for enforcing that at the tenant/customer boundary.
    /// </summary>
    Task<bool> SetDisabledUtcAsync(string userId, DateTimeOffset? disabledUtc, CancellationToken ct)
        => Task.FromResult(false);
}
