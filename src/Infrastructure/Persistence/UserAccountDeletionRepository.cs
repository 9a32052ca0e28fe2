/*
 * Erases one user's personal data inside the caller's transaction while keeping the user row and
 * an audit trail. ListMembershipsAsync and IsPlatformAdministratorAsync supply facts a caller can
 * check before erasing: each tenant membership with role, closure state and count of other active
 * owners, and whether the user is a platform admin. EraseAsync locks the user row, clears a fixed
 * list of per-user tables, removes invites sent to the user's email and the memberships, replaces
 * the email with a deleted-user value, disables the account and records an audit event.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

/// <summary>Personal-data erasure for one authenticated user. Immutable business/audit references remain.</summary>
public sealed class UserAccountDeletionRepository(IUnitOfWork uow) : IUserAccountDeletionRepository
{
    /// <summary>
    /// Run in array order; each clears one table for the user. All match on user_id except
    /// assistant_conversations, which matches the creator.
    /// </summary>
    private static readonly string[] PersonalDataStatements =
    [
        "delete from user_refresh_tokens where user_id = @UserId",
        "delete from oauth_grants where user_id = @UserId",
        "delete from oauth_authorization_requests where user_id = @UserId",
        "delete from upload_tickets where user_id = @UserId",
        "delete from user_credentials where user_id = @UserId",
        "delete from user_email_confirmations where user_id = @UserId",
        "delete from user_password_resets where user_id = @UserId",
        "delete from google_oauth_tokens where user_id = @UserId",
        "delete from tenant_drive_connections where user_id = @UserId",
        "delete from user_profiles where user_id = @UserId",
        "delete from accounting_relationship_user_capabilities where user_id = @UserId",
        "delete from pending_attention_views where user_id = @UserId",
        "delete from assistant_conversations where created_by_user_id = @UserId",
        "delete from admin_user_email_events where user_id = @UserId"
    ];

    /// <summary>
    /// The subquery counts, per tenant, other members with owner or superowner role whose user is
    /// not disabled; for an owner, zero means no other active owner remains. Role text is parsed
    /// case-insensitively and throws if it is no TenantUserRole name.
    /// </summary>
    public async Task<IReadOnlyList<AccountDeletionMembership>> ListMembershipsAsync(string userId, CancellationToken ct) =>
        (await uow.Connection.QueryAsync<Row>(new CommandDefinition(
            """
            select tu.tenant_id as TenantId,
                   t.name as TenantName,
                   tu.role::text as Role,
                   t.closure_state as ClosureState,
                   (select count(*)::int
                      from tenant_users o
                      join "user" ou on ou.id = o.user_id
                     where o.tenant_id = tu.tenant_id
                       and o.user_id <> tu.user_id
                       and o.role in ('owner', 'superowner')
                       and ou.disabled_utc is null) as OtherActiveOwnerCount
              from tenant_users tu
              join tenant t on t.id = tu.tenant_id
             where tu.user_id = @UserId
             order by t.name, tu.tenant_id;
            """, new { UserId = userId }, uow.Transaction, cancellationToken: ct)))
            .Select(r => new AccountDeletionMembership(r.TenantId, r.TenantName,
                Enum.Parse<TenantUserRole>(r.Role, true), ParseState(r.ClosureState), r.OtherActiveOwnerCount))
            .ToList();

    /// <summary>
    /// exists always yields true or false, so no null handling is needed.
    /// </summary>
    public async Task<bool> IsPlatformAdministratorAsync(string userId, CancellationToken ct) =>
        await uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "select exists (select 1 from platform_admins where user_id = @UserId)",
            new { UserId = userId }, uow.Transaction, cancellationToken: ct));

    public async Task<int?> EraseAsync(string userId, DateTimeOffset now, CancellationToken ct)
    {
        // "for update" locks the user row until the transaction ends, so concurrent erasures of
        // the same user wait here. With no user row, null is returned before anything is deleted.
        var emails = (await uow.Connection.QueryAsync<string>(new CommandDefinition(
            "select email from \"user\" where id = @UserId for update",
            new { UserId = userId }, uow.Transaction, cancellationToken: ct))).ToList();
        if (emails.Count == 0) return null;
        var email = emails[0];

        foreach (var statement in PersonalDataStatements)
            await uow.Connection.ExecuteAsync(new CommandDefinition(statement,
                new { UserId = userId }, uow.Transaction, cancellationToken: ct));

        // Invites match the current email case-insensitively; a blank or already-deleted email, as
        // on a second erasure of the same user, skips this step.
        if (!string.IsNullOrWhiteSpace(email) && !DeletedUserConvention.IsDeleted(email))
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                "delete from tenant_invites where lower(email) = lower(@Email)",
                new { Email = email }, uow.Transaction, cancellationToken: ct));

        // The removed-membership count is both the return value and the audit metadata; a repeat
        // erasure yields 0.
        var memberships = await uow.Connection.ExecuteAsync(new CommandDefinition(
            "delete from tenant_users where user_id = @UserId",
            new { UserId = userId }, uow.Transaction, cancellationToken: ct));

        // The row is kept and anonymized; coalesce keeps an earlier disabled time instead of
        // overwriting it.
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            update "user"
               set email = @DeletedEmail, name = null, picture_url = null, email_confirmed_utc = null,
                   disabled_utc = coalesce(disabled_utc, @Now), updated_utc = @Now
             where id = @UserId;
            """, new { UserId = userId, DeletedEmail = DeletedUserConvention.EmailFor(userId), Now = now },
            uow.Transaction, cancellationToken: ct));

        // Metadata serializes as {"memberships": n}, and the user is both actor and target.
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            insert into platform_audit_events (actor_user_id, action, target_type, target_id, occurred_utc, metadata_json)
            values (@UserId, 'user.account_deleted', 'user', @UserId, @Now, @Metadata::jsonb);
            """, new { UserId = userId, Now = now, Metadata = JsonSerializer.Serialize(new { memberships }) },
            uow.Transaction, cancellationToken: ct));

        return memberships;
    }

    /// <summary>
    /// Null or unrecognised states fall back to Active.
    /// </summary>
    private static TenantClosureState ParseState(string? state) => state switch
    {
        "closing" => TenantClosureState.Closing,
        "closed" => TenantClosureState.Closed,
        _ => TenantClosureState.Active
    };

    /// <summary>
    /// Dapper target whose property names match the aliases in ListMembershipsAsync.
    /// </summary>
    private sealed class Row
    {
        public string TenantId { get; init; } = string.Empty;
        public string TenantName { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public string? ClosureState { get; init; }
        public int OtherActiveOwnerCount { get; init; }
    }
}
