/*
 * Mutable link between one user and one tenant with the user's role, defaulting to the user role,
 * and optional timestamps.
 */
namespace PririVel.Domain.Tenancy;

public sealed class TenantUser
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public TenantUserRole Role { get; set; } = TenantUserRole.user;
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
