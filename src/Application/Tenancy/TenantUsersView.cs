/*
 * Data shapes for a tenant's member page. They hold the current members, the pending invites,
 * another member list and a capacity summary with status, soft and hard limits and a current
 * count.
 */
using PririVel.Domain.Billing;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One invitation row. AcceptedUtc stays null until the invite is accepted.
/// </summary>
public sealed class TenantInviteItem
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public PririVel.Domain.Tenancy.TenantUserRole Role { get; set; }
    public PririVel.Domain.Tenancy.TenantInviteStatus Status { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? AcceptedUtc { get; set; }
}

/// <summary>
/// Member row shown in the tenant users view and the tenant detail view.
/// </summary>
public sealed class TenantUserItem
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Name { get; set; }
    public PririVel.Domain.Tenancy.TenantUserRole Role { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// Aggregate for the tenant users page. The lists default to empty arrays, so readers get an empty
/// list rather than null unless something assigns null.
/// </summary>
public sealed class TenantUsersView
{
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public string CurrentUserRole { get; set; } = string.Empty;
    public IReadOnlyList<TenantUserItem> Users { get; set; } = Array.Empty<TenantUserItem>();
    public IReadOnlyList<TenantInviteItem> PendingInvites { get; set; } = Array.Empty<TenantInviteItem>();
    public IReadOnlyList<TenantUserItem> OtherMembers { get; set; } = Array.Empty<TenantUserItem>();
    /// <summary>
    /// Capacity fields use the quota status and soft/hard/current shape that the capacity checks
    /// return.
    /// </summary>
    public QuotaEvaluationStatus CapacityStatus { get; set; }
    public int CapacitySoft { get; set; }
    public int CapacityHard { get; set; }
    public int CurrentCount { get; set; }
}
