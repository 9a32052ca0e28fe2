/*
 * Password credential for a user. The hash is nullable, so a user can exist without one.
 */
namespace PririVel.Domain.Identity;

public sealed class UserCredential
{
    public string UserId { get; set; } = string.Empty;

    public string? PasswordHash { get; set; }

    public DateTimeOffset? PasswordUpdatedUtc { get; set; }

    public DateTimeOffset? CreatedUtc { get; set; }
}
