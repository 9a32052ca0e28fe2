/*
 * Pairs a tenant with a role in it; both must be set at creation.
 */
namespace PririVel.Domain.Tenancy;

public sealed class TenantMembership
{
    public required Tenant Tenant { get; init; }
    public required TenantUserRole Role { get; init; }
}
