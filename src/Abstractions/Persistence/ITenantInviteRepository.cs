using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Repository for tenant invitation links.
/// </summary>
public interface ITenantInviteRepository
{
    /// <summary>
    /// Persists a pending <see cref="TenantInvite"/>. The invite carries no role —
    /// every invited user joins as tenant_admin. The caller is responsible for
    /// running in a transaction and for the cancel-pending + create sequence; the
    /// repository performs a simple insert.
    /// </summary>
    Task CreateAsync(TenantInvite invite, CancellationToken ct);

    /// <summary>Finds an invite by its public token; null if it does not exist.</summary>
    Task<TenantInvite?> GetByTokenAsync(string token, CancellationToken ct);

    /// <summary>Pending invites of a tenant, oldest first.</summary>
    Task<IReadOnlyList<TenantInvite>> ListPendingByTenantAsync(string tenantId, CancellationToken ct);

    /// <summary>All invites (any status) of a tenant, oldest first.</summary>
    Task<IReadOnlyList<TenantInvite>> ListByTenantAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Retrieves an invite by its internal id (distinct from <see cref="GetByTokenAsync"/>
    /// which only looks up by public token). Called by
    /// <c>InvitationService.AcceptInviteAsync</c> on a signed-in invitee to resolve
    /// the invite named in the consent route's <c>inviteId</c> into an accept path.
    /// Returns null when no invite has the given id.
    /// </summary>
    Task<TenantInvite?> GetByIdAsync(Guid inviteId, CancellationToken ct);

    /// <summary>
    /// Writes the "accepted" state for an invite. Also materialises the tenant_user
    /// link atomically (INSERT … ON CONFLICT tenant_id, user_id DO NOTHING) so
    /// acceptance always creates the membership. Used by the atomic invitee-accept
    /// flow in <c>InvitationService.AcceptInviteAsync</c>, which performs the
    /// signed-in-user fingerprint check and the tenant tax-identity match check in
    /// the Application layer before calling this method.
    /// </summary>
    Task MarkAcceptedAsync(Guid inviteId, CancellationToken ct);

    /// <summary>
    /// Single-use accept. Marks the invite accepted and materialises the
    /// tenant_user link ONLY when the invite is still Pending and not expired.
    /// Returns true on a winning transition, false when the invite was
    /// missing, already accepted/revoked/expired, or a concurrent accept won the race.
    /// THIS is the reuse enforcement: calling AcceptInviteAsync twice with one link
    /// returns true once and false afterwards — the second accept cannot mint
    /// additional memberships.
    /// </summary>
    async Task<bool> TryMarkAcceptedAsync(Guid inviteId, CancellationToken ct)
    {
        // This default reads the invite and then writes it in a separate call. Nothing here stops
        // two concurrent accepts from both passing the check, so single use holds only when the
        // implementation overrides this with one conditional update.
        var invite = await GetByIdAsync(inviteId, ct);
        // The boundary is exclusive: an invite whose expiry equals the current instant already
        // counts as expired. The clock is the process's UTC time, not the database's.
        if (invite == null || invite.Status != TenantInviteStatus.pending || invite.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            return false;
        // MarkAcceptedAsync also creates the tenant_user row, so a true result means a membership
        // now exists (or already existed, because of ON CONFLICT DO NOTHING).
        await MarkAcceptedAsync(inviteId, ct);
        return true;
    }

    /// <summary>
    /// Writes the "revoked" state for an invite. Does not delete the row — the
    /// audit trail requires the row to remain visible via
    /// <see cref="ListByTenantAsync"/>.
    /// </summary>
    Task RevokeAsync(Guid inviteId, CancellationToken ct);

    /// <summary>
    /// Revokes every pending invite of <paramref name="tenantId"/> sent to
    /// <paramref name="normalizedEmail"/>. Called by the re-invite path so a
    /// fresh link invalidates the previous one before the new invite is
    /// persisted. Returns the number of revoked rows.
    /// </summary>
    async Task<int> RevokePendingByTenantAndEmailAsync(string tenantId, string normalizedEmail, CancellationToken ct)
    {
        // Counts only the rows this loop revokes. With no pending invites, or none for this email,
        // the result is 0 and nothing is written.
        var revoked = 0;
        var pending = await ListPendingByTenantAsync(tenantId, ct);
        foreach (var invite in pending)
        {
            // Only the stored email is trimmed, and it is compared case-insensitively. The caller
            // must pass normalizedEmail already trimmed, because a padded argument never matches.
            // A null stored email becomes null and is skipped.
            if (!string.Equals(invite.Email?.Trim(), normalizedEmail, StringComparison.OrdinalIgnoreCase))
                continue;
            // Each revoke is a separate call, so the caller's transaction is what makes the
            // revoke-then-create sequence all-or-nothing.
            await RevokeAsync(invite.Id, ct);
            revoked++;
        }
        return revoked;
    }

    /// <summary>Marks invites that are still pending but past their expires_at as expired.</summary>
    Task ExpireOldInvitesAsync(CancellationToken ct);


    /// <summary>
    /// Resend path: moves a PENDING invite's expiry while keeping its token, so
    /// the same link the customer already has stays valid.
    /// </summary>
    Task ExtendPendingAsync(Guid inviteId, DateTime newExpiresAtUtc, CancellationToken ct);

    /// <summary>
    /// Inserts an invite row that is already in the accepted state. Kept only so
    /// pre-fix call sites keep compiling while they are migrated: marking an
    /// invite accepted at creation time granted tenant_user access before the
    /// invitee consented, so the Application layer no longer calls it. Use
    /// <see cref="CreateAsync"/> to persist a pending invite and
    /// <see cref="MarkAcceptedAsync"/> (after signed-in-user verification in
    /// <c>InvitationService.AcceptInviteAsync</c>) to accept one.
    /// </summary>
    [Obsolete("Sending an invite never grants access; accepted invites are only produced by InvitationService.AcceptInviteAsync.")]
    Task CreateAcceptedAsync(TenantInvite invite, CancellationToken ct);
}
