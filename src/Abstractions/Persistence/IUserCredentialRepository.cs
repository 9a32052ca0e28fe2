using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Holds local password hashes only; a user may have no row, for example when no local password
/// exists.
/// </summary>
public interface IUserCredentialRepository
{
    /// <summary>
    /// Returns null when the user has no credential row.
    /// </summary>
    Task<UserCredential> GetByUserIdAsync(string userId, CancellationToken ct);
    /// <summary>
    /// Expects an already hashed password, since this signature never hashes input itself; it
    /// replaces any existing hash.
    /// </summary>
    Task UpsertAsync(string userId, string passwordHash, CancellationToken ct);

    /// <summary>Whether the user has a stored local password (SYNTHETIC realm marker — never a bare string literal at the caller).</summary>
    Task<bool> HasPasswordAsync(string userId, CancellationToken ct);

    /// <summary>True when the user has a stored local password and it verifies; false otherwise (no ArgumentException for any non-empty input).</summary>
    Task<bool> ValidatePasswordAsync(string userId, string plainPassword, CancellationToken ct);
}
