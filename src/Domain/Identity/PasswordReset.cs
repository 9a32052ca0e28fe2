/*
 * Stores a password-reset token for a user as a hash, with creation and expiry times and a
 * nullable consumption time.
 */
namespace PririVel.Domain.Identity;

public sealed class PasswordReset
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// Null until the token is recorded as consumed.
    /// </summary>
    public DateTimeOffset? ConsumedAtUtc { get; set; }
}
