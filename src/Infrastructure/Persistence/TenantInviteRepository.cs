/*
 * Stores and changes tenant invitations in a tenant_invites table, running Dapper commands on the
 * connection and transaction of a shared unit of work. Each invite moves through the text states
 * pending, accepted, revoked and expired, which map to the TenantInvite status enum. Reads by
 * token and the pending list return only rows still pending with an expiry later than the database
 * clock. Conditional updates let callers tell whether a state change happened. Nothing here
 * commits, so changes last only if the unit of work that owns the transaction commits them.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Every command passes _uow.Transaction, so calls made through one unit of work see each other's
/// uncommitted writes and commit or roll back together.
/// </summary>
public sealed class TenantInviteRepository : ITenantInviteRepository
{
    /// <summary>
    /// Supplies both the open connection and the current transaction; this class never opens,
    /// closes or commits either one.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public TenantInviteRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    // ------------------------------
    // CREATE
    // ------------------------------
    public Task CreateAsync(TenantInvite invite, CancellationToken ct)
    {
        // created_utc and accepted_utc are not in the column list, so their values come from the
        // table itself rather than from the invite object.
        const string sql =
        """
        insert into tenant_invites
          (id, tenant_id, email, role, token, status, expires_at_utc)
        values
          (@Id, @TenantId, @Email, @Role::tenant_user_role, @Token, @Status::tenant_invite_status, @ExpiresAtUtc);
        """;

        // Role and Status are sent as lowercased enum names and cast to the database enum types,
        // so a member named SomeState is written as 'somestate'; a name with no matching database
        // label makes the insert fail.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    invite.Id,
                    invite.TenantId,
                    invite.Email,
                    Role = invite.Role.ToString().ToLowerInvariant(),
                    invite.Token,
                    Status = invite.Status.ToString().ToLowerInvariant(),
                    invite.ExpiresAtUtc
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // ------------------------------
    // GET BY TOKEN (ONLY USABLE)
    // ------------------------------
    public Task<TenantInvite?> GetByTokenAsync(string token, CancellationToken ct)
    {
        // IMPORTANT:
        // Only return invites that can still be accepted.
        // Revoked / Accepted / Expired invites are invisible to callers,
        // and the accept path atomically re-checks status + expiry anyway.
        const string sql =
        """
        select
            id as Id,
            tenant_id as TenantId,
            email as Email,
            role::text as Role,
            token as Token,
            status::text as Status,
            expires_at_utc as ExpiresAtUtc,
            created_utc as CreatedUtc,
            accepted_utc as AcceptedUtc
        from tenant_invites
        where token = @Token
          and status = 'pending'
          and expires_at_utc > now();
        """;

        // Returns null when no usable invite matches the token. Dapper's QuerySingleOrDefault
        // throws if more than one row matches. The ::text casts let enum columns be read back as
        // strings for mapping onto TenantInvite.
        return _uow.Connection.QuerySingleOrDefaultAsync<TenantInvite>(
            new CommandDefinition(sql, new { Token = token }, _uow.Transaction, cancellationToken: ct));
    }

    // ------------------------------
    // LIST (TENANT ADMIN)
    // ------------------------------
    public async Task<IReadOnlyList<TenantInvite>> ListByTenantAsync(
        string tenantId,
        CancellationToken ct)
    {
        const string sql =
        """
        select
            id as Id,
            tenant_id as TenantId,
            email as Email,
            role::text as Role,
            token as Token,
            status::text as Status,
            expires_at_utc as ExpiresAtUtc,
            created_utc as CreatedUtc,
            accepted_utc as AcceptedUtc
        from tenant_invites
        where tenant_id = @TenantId
        order by created_utc desc;
        """;

        // The filter is on tenant only, so revoked, accepted and expired invites appear too,
        // newest first.
        var rows = await _uow.Connection.QueryAsync<TenantInvite>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));

        // Materialises the results into a list; a tenant with no invites gives an empty list, not
        // null.
        return rows.ToList();
    }

    // OPERATOR: list only still-invitable invites for one tenant (pending, not
    // yet expired).
    public async Task<IReadOnlyList<TenantInvite>> ListPendingByTenantAsync(
        string tenantId, CancellationToken ct)
    {
        // The expiry check uses the database's now(), not the application clock, so it matches the
        // check in TryMarkAcceptedAsync.
        const string sql =
        """
        select
            id as Id,
            tenant_id as TenantId,
            email as Email,
            role::text as Role,
            token as Token,
            status::text as Status,
            expires_at_utc as ExpiresAtUtc,
            created_utc as CreatedUtc,
            accepted_utc as AcceptedUtc
        from tenant_invites
        where tenant_id = @TenantId
          and status = 'pending'
          and expires_at_utc > now()
        order by created_utc desc;
        """;

        var rows = await _uow.Connection.QueryAsync<TenantInvite>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));

        return rows.ToList();
    }

    // ------------------------------
    // GET BY ID (RESEND)
    // ------------------------------
    public Task<TenantInvite?> GetByIdAsync(Guid inviteId, CancellationToken ct)
    {
        const string sql =
        """
        select
            id as Id,
            tenant_id as TenantId,
            email as Email,
            role::text as Role,
            token as Token,
            status::text as Status,
            expires_at_utc as ExpiresAtUtc,
            created_utc as CreatedUtc,
            accepted_utc as AcceptedUtc
        from tenant_invites
        where id = @InviteId;
        """;

        // Unlike GetByTokenAsync, this returns the invite in any status, so callers must check
        // Status and ExpiresAtUtc themselves.
        return _uow.Connection.QuerySingleOrDefaultAsync<TenantInvite>(
            new CommandDefinition(sql, new { InviteId = inviteId }, _uow.Transaction, cancellationToken: ct));
    }

    // ------------------------------
    // EXTEND EXPIRY (RESEND) — still pending only
    // ------------------------------
    public Task ExtendPendingAsync(Guid inviteId, DateTime newExpiresAtUtc, CancellationToken ct)
    {
        // Only pending invites are changed, and an expired but still pending invite can be
        // extended. The affected-row count from ExecuteAsync is not exposed, so a caller cannot
        // tell whether any row was updated.
        const string sql =
        """
        update tenant_invites
        set expires_at_utc = @NewExpiresAtUtc
        where id = @InviteId
          and status = 'pending';
        """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { InviteId = inviteId, NewExpiresAtUtc = newExpiresAtUtc },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // ------------------------------
    // ACCEPT
    // ------------------------------
    /// <summary>
    /// Creates an invite already in the <c>accepted</c> state in a single insert.
    /// </summary>
    [Obsolete("Sending an invite never grants access; accepted invites are only produced by InvitationService.AcceptInviteAsync.")]
    public Task CreateAcceptedAsync(TenantInvite invite, CancellationToken ct)
    {
        // Unlike CreateAsync, this writes accepted_utc and created_utc from the invite object.
        const string sql =
        """
        insert into tenant_invites
            (id, tenant_id, email, role, token, status, expires_at_utc, accepted_utc, created_utc)
        values
            (@Id, @TenantId, @Email, @Role::tenant_user_role, @Token, @Status::tenant_invite_status, @ExpiresAtUtc, @AcceptedUtc, @CreatedUtc);
        """;

        // Status is written as given, so the row holds accepted only if the caller set
        // invite.Status to accepted.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    invite.Id,
                    invite.TenantId,
                    invite.Email,
                    Role = invite.Role.ToString().ToLowerInvariant(),
                    invite.Token,
                    Status = invite.Status.ToString().ToLowerInvariant(),
                    invite.ExpiresAtUtc,
                    invite.AcceptedUtc,
                    invite.CreatedUtc
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    public Task MarkAcceptedAsync(Guid inviteId, CancellationToken ct)
    {
        // No status or expiry condition is applied, so this overwrites any state and resets
        // accepted_utc on every call. Use TryMarkAcceptedAsync when the transition must be
        // conditional.
        const string sql =
        """
        update tenant_invites
        set status = 'accepted',
            accepted_utc = now()
        where id = @InviteId;
        """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { InviteId = inviteId },
                _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Flips the invite to accepted only if it is still valid: status = pending AND
    /// not expired. Returns true iff exactly this call made the transition, so the
    /// caller can roll back when two concurrent accepts race on the same token —
    /// a GetByToken pre-check alone is a TOCTOU race.
    /// </summary>
    public async Task<bool> TryMarkAcceptedAsync(Guid inviteId, CancellationToken ct)
    {
        // In PostgreSQL, now() returns the start time of the current transaction, so expiry is
        // judged against that moment, not against when the statement runs.
        const string sql =
        """
        update tenant_invites
        set status = 'accepted',
            accepted_utc = now()
        where id = @InviteId
          and status = 'pending'
          and expires_at_utc > now();
        """;

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { InviteId = inviteId }, _uow.Transaction, cancellationToken: ct));

        // Returns true only when one row changed. It returns 0 rows, and so false, when the id
        // does not exist, the invite is no longer pending, or it had already expired.
        return rows == 1;
    }

    // ------------------------------
    // REVOKE PENDING BY (TENANT, EMAIL) — resend supersedes prior invite
    // ------------------------------
    public Task<int> RevokePendingByTenantAndEmailAsync(
        string tenantId,
        string normalizedEmail,
        CancellationToken ct)
    {
        // normalizedEmail is expected to be trimmed + lower-cased by the caller.
        const string sql =
        """
        update tenant_invites
        set status = 'revoked'
        where tenant_id = @TenantId
          and lower(btrim(email)) = @Email
          and status = 'pending';
        """;

        // The stored email is trimmed and lowercased before the comparison, so stored values with
        // stray spaces or capitals still match. The returned count is the number of invites
        // revoked; 0 means nothing was pending for that address.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, Email = normalizedEmail },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // ------------------------------
    // REVOKE
    // ------------------------------
    public Task RevokeAsync(Guid inviteId, CancellationToken ct)
    {
        // There is no status condition, so an accepted or expired invite is also set to revoked.
        const string sql =
        """
        update tenant_invites
        set status = 'revoked'
        where id = @InviteId;
        """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { InviteId = inviteId },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // ------------------------------
    // EXPIRE OLD INVITES
    // ------------------------------
    public Task ExpireOldInvitesAsync(CancellationToken ct)
    {
        // Applies to every tenant at once. The <= comparison complements the > used by the
        // readers, so an invite that expires exactly at now() is treated as expired and not as
        // usable.
        const string sql =
        """
        update tenant_invites
        set status = 'expired'
        where status = 'pending'
          and expires_at_utc <= now();
        """;

        // The command takes no parameters; the count of expired rows is discarded.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct));
    }
}
