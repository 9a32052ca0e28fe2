/*
 * Lets an actor with delegated access manage the plain-user membership of a client tenant: listing
 * members and pending invites, inviting, removing, extending invites and triggering password
 * resets. Every public method first awaits RequireCapabilityAsync, which throws unless an active
 * delegated access with the ClientUserManagement capability exists for this actor and client. Only
 * after that check do the tenant, membership, invite and user repositories get read or written.
 * Listing, inviting, removing and extending act only on the user role; the password reset path
 * skips only admins.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class ClientUserManagementService
{
    private readonly DelegatedTenantAccessService _delegatedAccess;
    private readonly ITenantRepository _tenants;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly ITenantInviteRepository _inviteRepo;
    private readonly InvitationService _invites;
    private readonly IUserRepository _users;

    public ClientUserManagementService(
        DelegatedTenantAccessService delegatedAccess,
        ITenantRepository tenants,
        ITenantUserRepository tenantUsers,
        ITenantInviteRepository inviteRepo,
        InvitationService invites,
        IUserRepository users)
    {
        _delegatedAccess = delegatedAccess;
        _tenants = tenants;
        _tenantUsers = tenantUsers;
        _inviteRepo = inviteRepo;
        _invites = invites;
        _users = users;
    }

    public async Task<TenantUsersView> ListUsersAsync(string actorUserId, string clientTenantId, CancellationToken ct)
    {
        // The check runs before any repository read, so an actor without access gets
        // UnauthorizedAccessException and sees no tenant data.
        await RequireCapabilityAsync(actorUserId, clientTenantId, ct);

        var tenant = await _tenants.GetByIdAsync(clientTenantId, ct);
        var users = await _tenantUsers.ListByTenantWithUserAsync(clientTenantId, ct);
        var invites = await _inviteRepo.ListPendingByTenantAsync(clientTenantId, ct);

        // TenantName falls back to the raw id when the tenant row is missing. CurrentUserRole is
        // always user, whoever the actor is. Users holds only role user. OtherMembers holds
        // everyone else, sorted admin (0), then owner (1), then any other role (2). OrderBy is
        // stable, so ties keep the repository's order. A null email becomes "", a null CreatedUtc
        // becomes default(DateTime), and only user-role pending invites are listed.
        return new TenantUsersView
        {
            TenantId = clientTenantId,
            TenantName = tenant?.Name ?? clientTenantId,
            CurrentUserRole = TenantUserRole.user.ToString(),
            Users = users.Where(u => u.User.Role == TenantUserRole.user).Select(u => new TenantUserItem
            {
                UserId = u.User.UserId,
                Email = u.Email ?? string.Empty,
                Name = u.Name,
                Role = u.User.Role,
                CreatedUtc = u.User.CreatedUtc?.UtcDateTime ?? default
            }).ToList(),
            OtherMembers = users
                .Where(u => u.User.Role != TenantUserRole.user)
                .OrderBy(u => u.User.Role == TenantUserRole.admin
                    ? 0
                    : (u.User.Role == TenantUserRole.owner ? 1 : 2))
                .Select(u => new TenantUserItem
                {
                    UserId = u.User.UserId,
                    Email = u.Email ?? string.Empty,
                    Name = u.Name,
                    Role = u.User.Role,
                    CreatedUtc = u.User.CreatedUtc?.UtcDateTime ?? default
                }).ToList(),
            PendingInvites = invites.Where(i => i.Role == TenantUserRole.user).Select(i => new TenantInviteItem
            {
                Id = i.Id,
                Email = i.Email,
                Role = i.Role,
                Status = i.Status,
                ExpiresAtUtc = i.ExpiresAtUtc.UtcDateTime,
                CreatedUtc = i.CreatedUtc?.UtcDateTime ?? default,
                AcceptedUtc = i.AcceptedUtc?.UtcDateTime
            }).ToList()
        };
    }

    public async Task<(bool Ok, string Message)> InviteUserAsync(
        string actorUserId,
        string clientTenantId,
        string email,
        string? phone,
        CancellationToken ct,
        string? baseUrl = null)
    {
        await RequireCapabilityAsync(actorUserId, clientTenantId, ct);

        var existingUser = await _users.GetByEmailAsync(email, ct);
        // The membership check runs only when an account with this email exists. An unknown email,
        // or a known one with no role in this tenant, goes on to the invite.
        if (existingUser != null && await _tenantUsers.GetUserRoleAsync(existingUser.Id, clientTenantId, ct) != null)
        {
            return (false, "User is already a member of this company.");
        }

        // The invite always carries role user, whatever role the actor could grant elsewhere, and
        // baseUrl is passed through unchanged, including null.
        await _invites.InviteNewUserAsync(clientTenantId, email, phone, TenantUserRole.user, baseUrl, ct);
        return (true, "Invite sent. Access to the company will only be activated after the recipient accepts the invite.");
    }

    public async Task<(bool Ok, string Message)> RemoveUserAsync(
        string actorUserId,
        string clientTenantId,
        string targetUserId,
        CancellationToken ct)
    {
        await RequireCapabilityAsync(actorUserId, clientTenantId, ct);

        // Roles come back as strings; null means the target has no membership row in this tenant.
        var role = await _tenantUsers.GetUserRoleAsync(targetUserId, clientTenantId, ct);
        if (role == null)
        {
            return (false, "User is not a member of this company.");
        }

        // The comparison ignores case, so "User" and "user" both pass, while owner or admin
        // members are refused.
        if (!string.Equals(role, TenantUserRole.user.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return (false, "Only plain user members can be managed through delegated access.");
        }

        // Unlike GetUserRoleAsync, this call takes the tenant id first and the user id second.
        await _tenantUsers.RemoveAsync(clientTenantId, targetUserId, ct);
        return (true, "User removed from company.");
    }

    public async Task<bool> ExtendInviteAsync(
        string actorUserId,
        string clientTenantId,
        Guid inviteId,
        CancellationToken ct)
    {
        await RequireCapabilityAsync(actorUserId, clientTenantId, ct);

        var invite = await _inviteRepo.GetByIdAsync(inviteId, ct);
        // Requiring the invite's TenantId to match stops an invite id from another tenant being
        // extended through this client's access; accepted or other non-pending invites also return
        // false.
        if (invite == null || invite.TenantId != clientTenantId || invite.Status != TenantInviteStatus.pending)
            return false;
        if (invite.Role != TenantUserRole.user)
            return false;

        // Passes a fixed one-hour extension to InvitationService.
        await _invites.ExtendInviteAsync(inviteId, TimeSpan.FromHours(1), ct);
        return true;
    }

    public async Task RequestPasswordResetAsync(
        string actorUserId,
        string clientTenantId,
        string targetUserId,
        string appBaseUrl,
        Func<string, string, CancellationToken, Task> requestReset,
        CancellationToken ct)
    {
        await RequireCapabilityAsync(actorUserId, clientTenantId, ct);

        var role = await _tenantUsers.GetUserRoleAsync(targetUserId, clientTenantId, ct);
        // Returns silently when the target is not a member, the role string does not parse
        // (case-insensitive) as TenantUserRole, or the role is admin; user and owner members
        // continue.
        if (role == null || !Enum.TryParse<TenantUserRole>(role, true, out var parsedRole) || parsedRole == TenantUserRole.admin)
        {
            return;
        }

        var target = await _users.GetByIdAsync(targetUserId, ct);
        // Without a stored non-blank email there is nowhere to send the reset, so the delegate is
        // never called.
        if (target == null || string.IsNullOrWhiteSpace(target.Email))
        {
            return;
        }

        // The caller-supplied delegate performs the actual reset and receives the email and
        // appBaseUrl.
        await requestReset(target.Email, appBaseUrl, ct);
    }

    private async Task RequireCapabilityAsync(string actorUserId, string clientTenantId, CancellationToken ct)
    {
        var access = await _delegatedAccess.FindActiveAccessAsync(
            actorUserId,
            clientTenantId,
            AccountingCapability.ClientUserManagement,
            ct);
        // A null result covers both a missing relationship and, when a gate is configured, an
        // inactive client or accounting tenant.
        if (access == null)
        {
            throw new UnauthorizedAccessException("Actor does not have delegated client-user-management access to this client.");
        }
    }
}
