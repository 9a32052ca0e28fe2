using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// User ↔ tenant membership. Plus role-change, removal, and listing used by
/// the tenant settings modal.
/// </summary>
public interface ITenantUserRepository
{
    /// <summary>
    /// Returns the role of the user in the tenant ("tenant_admin" or
    /// "tenant_viewer"), or null if not in the link.
    /// </summary>
    Task<string?> GetUserRoleAsync(string userId, string tenantId, CancellationToken ct);

    /// <summary>Validates membership of the user in the tenant (soft guard).</summary>
    Task<bool> UserBelongsToTenantAsync(string userId, string tenantId, CancellationToken ct);

    /// <summary>
    /// Multi-tenant lookup: the member's TenantUser rows. Empty when the user
    /// has no tenant.
    /// </summary>
    Task<IReadOnlyList<TenantUser>> ListUserTenantsAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Members of a tenant with their user details, for the
    /// tenant settings modal. Returns tuples: (TenantUser, userEmail, userName).
    /// </summary>
    Task<IReadOnlyList<(TenantUser User, string Email, string? Name)>> ListByTenantWithUserAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Token-free invitation link: inserts a (tenantId, userId, role) row.
    /// ON CONFLICT (tenant_id, user_id) DO NOTHING — PK guarantees uniqueness.
    /// </summary>
    Task AddAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct);

    /// <summary>Removes the user from the tenant. No-op if the row does not exist.</summary>
    Task RemoveAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>
    /// Updates the member's role. Returns false if the row does not exist.
    /// </summary>
    Task<bool> UpdateRoleAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct);

    /// <summary>Tenant member count (for the "at least one tenant_admin" rule).</summary>
    Task<int> CountByTenantAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Count of members with a specific role.
    /// `CountByTenantAsync` is total: it ignores role, so "at least one
    /// <c>tenant_admin</c>" seen from that angle means "at least one member
    /// in total" — which is the whole tenant, admins or not. Used by
    /// /RemoveUser and /ChangePermissions to protect the last admin.
    /// DEFAULT IMPLEMENTATION: otherwise, hand-written
    /// fakes (test doubles, demos) would break.
    /// </summary>
    Task<int> CountByTenantAndRoleAsync(string tenantId, TenantUserRole role, CancellationToken ct)
        => Task.FromResult(0);
}
