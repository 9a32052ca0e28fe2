/*
 * Mutable user record with identity, profile and lifecycle timestamps, where each nullable
 * timestamp stays null until that state is recorded.
 */
namespace PririVel.Domain.Identity;

public sealed class AppUser
{
    public string Id { get; set; } = string.Empty;
    public string? Email { get; set; }
    public DateTimeOffset? EmailConfirmedUtc { get; set; }
    public DateTimeOffset? DisabledUtc { get; set; }
    public string? Name { get; set; }
    public string? PictureUrl { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }

    public AppUser() { }
}
