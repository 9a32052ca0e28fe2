/*
 * Mutable record of an invitation to join a tenant by email, defaulting to the user role, with a
 * token, status, expiry, and creation and acceptance times.
 */
namespace PririVel.Domain.Tenancy;

/// <summary>Invitation to join a tenant. Role maps to <see cref="TenantUserRole"/>.</summary>
public sealed class TenantInvite
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public TenantUserRole Role { get; set; } = TenantUserRole.user;
    public string Token { get; set; } = string.Empty;
    public TenantInviteStatus Status { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? AcceptedUtc { get; set; }
}
