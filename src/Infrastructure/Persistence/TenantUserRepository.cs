/*
 * Reads and writes tenant memberships in tenant_users, where each (tenant_id, user_id) pair
 * carries a role stored as tenant_user_role. Roles go in as the lowercase name of the
 * TenantUserRole member and are cast in SQL. Removing a member, or moving them to any role other
 * than 'user', also deletes their accounting_relationship_user_capabilities rows for relationships
 * whose accounting tenant is this tenant. Every command uses the unit of work's connection and
 * transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantUserRepository : ITenantUserRepository
{
    private readonly IUnitOfWork _uow;

    public TenantUserRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Yields null when the user has no membership in the tenant, because the query then returns no
    /// row.
    /// </summary>
    public Task<string?> GetUserRoleAsync(string userId, string tenantId, CancellationToken ct)
    {
        const string sql = """
        select role::text
        from tenant_users
        where tenant_id = @TenantId
          and user_id = @UserId;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteScalarAsync<string?>(cmd);
    }

    /// <summary>
    /// exists always returns one row, so the result is false rather than missing when nothing
    /// matches.
    /// </summary>
    public Task<bool> UserBelongsToTenantAsync(string userId, string tenantId, CancellationToken ct)
    {
        const string sql = """
        select exists (
            select 1
            from tenant_users
            where tenant_id = @TenantId
              and user_id = @UserId
        );
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteScalarAsync<bool>(cmd);
    }

    /// <summary>
    /// Lists the user's memberships across all tenants, oldest first, with the role selected
    /// without a text cast.
    /// </summary>
    public async Task<IReadOnlyList<TenantUser>> ListUserTenantsAsync(string userId, CancellationToken ct)
    {
        const string sql = """
        select
            tenant_id as TenantId,
            user_id as UserId,
            role as Role,
            created_utc as CreatedUtc,
            updated_utc as UpdatedUtc
        from tenant_users
        where user_id = @UserId
        order by created_utc;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<TenantUser>(cmd);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<(TenantUser User, string Email, string? Name)>> ListByTenantWithUserAsync(
        string tenantId,
        CancellationToken ct)
    {
        // "user" is quoted because user is a reserved word in PostgreSQL. The inner join leaves
        // out memberships that have no matching user row.
        const string sql = """
        select
            tu.tenant_id as TenantId,
            tu.user_id as UserId,
            tu.role::text as Role,
            tu.created_utc as CreatedUtc,
            tu.updated_utc as UpdatedUtc,
            au.email as Email,
            au.name as Name
        from tenant_users tu
        join "user" au on au.id = tu.user_id
        where tu.tenant_id = @TenantId
        order by tu.created_utc;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        // Dapper splits each row at Email and Name. The columns before Email fill the TenantUser,
        // and Email and Name fill the two strings of the tuple.
        var rows = await _uow.Connection.QueryAsync<TenantUser, string, string?, (TenantUser, string, string?)>(
            cmd,
            (tu, email, name) => (tu, email, name),
            splitOn: "Email,Name");
        return rows.ToList();
    }

    /// <summary>
    /// Upserts the membership. A new pair is inserted, and an existing one gets the given role
    /// (excluded is the proposed row) and a fresh updated_utc, so a second call with another role
    /// leaves that role.
    /// </summary>
    public Task AddAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct)
    {
        const string sql = """
        insert into tenant_users (tenant_id, user_id, role)
        values (@TenantId, @UserId, @Role::tenant_user_role)
        on conflict (tenant_id, user_id)
        do update set
            role = excluded.role::tenant_user_role,
            updated_utc = now();
        """;

        // The lowercase name is the text that @Role::tenant_user_role casts: a member named User
        // becomes 'user', the literal UpdateRoleAsync compares against.
        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId,
                Role = role.ToString().ToLowerInvariant()
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Runs both deletes in one command: first the user's capabilities on this tenant's accounting
    /// relationships, then the membership. With no matching rows, both deletes do nothing.
    /// </summary>
    public Task RemoveAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = """
        delete from accounting_relationship_user_capabilities c
        using accounting_relationships r
        where c.accounting_relationship_id = r.id
          and r.accounting_tenant_id = @TenantId
          and c.user_id = @UserId;

        delete from tenant_users
        where tenant_id = @TenantId
          and user_id = @UserId;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(cmd);
    }

    public async Task<bool> UpdateRoleAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct)
    {
        const string sql = """
        delete from accounting_relationship_user_capabilities c
        using accounting_relationships r
        where @Role::text <> 'user'
          and c.accounting_relationship_id = r.id
          and r.accounting_tenant_id = @TenantId
          and c.user_id = @UserId;

        update tenant_users
        set role = @Role::tenant_user_role,
            updated_utc = now()
        where tenant_id = @TenantId
          and user_id = @UserId;
        """;

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId,
                Role = role.ToString().ToLowerInvariant()
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var affected = await _uow.Connection.ExecuteAsync(cmd);
        return affected > 0;
    }

    /// <summary>
    /// count(*) yields a bigint, which Dapper converts to int, and a tenant with no members gives
    /// 0.
    /// </summary>
    public Task<int> CountByTenantAsync(string tenantId, CancellationToken ct)
    {
        const string sql = """
        select count(*)
        from tenant_users
        where tenant_id = @TenantId;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteScalarAsync<int>(cmd);
    }

    /// <summary>
    /// Counts the same rows narrowed to one role, passed in the same lowercase form as AddAsync.
    /// </summary>
    public Task<int> CountByTenantAndRoleAsync(string tenantId, TenantUserRole role, CancellationToken ct)
    {
        const string sql = """
        select count(*)
        from tenant_users
        where tenant_id = @TenantId
          and role = @Role::tenant_user_role;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, Role = role.ToString().ToLowerInvariant() },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteScalarAsync<int>(cmd);
    }
}
