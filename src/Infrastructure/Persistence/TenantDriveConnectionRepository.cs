/*
 * Reads and writes tenant_drive_connections rows with Dapper, joining tenant to supply its nif and
 * to check its closure state. Every command runs on the connection and transaction held by the
 * injected unit of work, so reads see uncommitted writes made earlier in the same transaction. The
 * two enabled reads only return rows with is_enabled set and an active tenant, while
 * GetByTenantAndUserAsync ignores both flags. Writes either upsert a whole row keyed by tenant_id
 * or rebind the root folder of an existing tenant and user pair.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantDriveConnectionRepository : ITenantDriveConnectionRepository
{
    /// <summary>
    /// Supplies both connection and transaction; this class never opens, commits or disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public TenantDriveConnectionRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<TenantDriveConnection>> ListEnabledAsync(CancellationToken ct)
    {
        const string sql = """
        SELECT
          tdc.tenant_id AS TenantId,
          tdc.user_id AS UserId,
          tdc.root_folder_id AS RootFolderId,
          tdc.root_folder_name AS RootFolderName,
          tdc.is_enabled AS IsEnabled,
          t.nif AS Nif,
          tdc.created_utc AS CreatedUtc,
          tdc.updated_utc AS UpdatedUtc
        FROM tenant_drive_connections tdc
        INNER JOIN tenant t ON t.id = tdc.tenant_id
        WHERE tdc.is_enabled = true
          AND t.closure_state = 'active';
        """;

        var cmd = new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct);
        // The result is copied into a list so it fits the IReadOnlyList return type; no matching
        // rows gives an empty list.
        return (await _uow.Connection.QueryAsync<TenantDriveConnection>(cmd)).ToList();
    }

    public async Task<TenantDriveConnection?> GetEnabledAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = """
        SELECT
          tdc.tenant_id AS TenantId,
          tdc.user_id AS UserId,
          tdc.root_folder_id AS RootFolderId,
          tdc.root_folder_name AS RootFolderName,
          tdc.is_enabled AS IsEnabled,
          t.nif AS Nif,
          tdc.created_utc AS CreatedUtc,
          tdc.updated_utc AS UpdatedUtc
        FROM tenant_drive_connections tdc
        INNER JOIN tenant t ON t.id = tdc.tenant_id
        WHERE tdc.is_enabled = true
          AND t.closure_state = 'active'
          AND tdc.tenant_id = @TenantId
          AND tdc.user_id = @UserId
        LIMIT 1;
        """;

        // LIMIT 1 keeps the result to at most one row, so QuerySingleOrDefaultAsync returns null
        // when nothing matches instead of throwing.
        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, UserId = userId }, _uow.Transaction, cancellationToken: ct);
        return await _uow.Connection.QuerySingleOrDefaultAsync<TenantDriveConnection>(cmd);
    }

    public async Task<TenantDriveConnection?> GetByTenantAndUserAsync(string tenantId, string userId, CancellationToken ct)
    {
        // Without the enabled and active filters this also finds disabled connections and closed
        // tenants, but the inner join still drops a connection whose tenant row is missing.
        const string sql = """
        SELECT
          tdc.tenant_id AS TenantId,
          tdc.user_id AS UserId,
          tdc.root_folder_id AS RootFolderId,
          tdc.root_folder_name AS RootFolderName,
          tdc.is_enabled AS IsEnabled,
          t.nif AS Nif,
          tdc.created_utc AS CreatedUtc,
          tdc.updated_utc AS UpdatedUtc
        FROM tenant_drive_connections tdc
        INNER JOIN tenant t ON t.id = tdc.tenant_id
        WHERE tdc.tenant_id = @TenantId
          AND tdc.user_id = @UserId
        LIMIT 1;
        """;

        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, UserId = userId }, _uow.Transaction, cancellationToken: ct);
        return await _uow.Connection.QuerySingleOrDefaultAsync<TenantDriveConnection>(cmd);
    }

    public Task UpsertAsync(TenantDriveConnection connection, CancellationToken ct)
    {
        // The conflict target is tenant_id alone, so each tenant keeps one row: a row for tenant
        // T1 and user U1, upserted with user U2, becomes a single row for U2. created_utc is never
        // set here, and updated_utc changes only on the update branch.
        const string sql = """
        insert into tenant_drive_connections (
            tenant_id, user_id, root_folder_name, root_folder_id, is_enabled)
        values (
            @TenantId, @UserId, @RootFolderName, @RootFolderId, @IsEnabled)
        on conflict (tenant_id)
        do update set
            user_id = excluded.user_id,
            root_folder_name = excluded.root_folder_name,
            root_folder_id = excluded.root_folder_id,
            is_enabled = excluded.is_enabled,
            updated_utc = now();
        """;

        var cmd = new CommandDefinition(sql, connection, _uow.Transaction, cancellationToken: ct);
        // The row count from ExecuteAsync is dropped, since the method returns a plain Task.
        return _uow.Connection.ExecuteAsync(cmd);
    }

    public Task UpdateRootFolderBindingAsync(string tenantId, string userId, string rootFolderId, string rootFolderName, CancellationToken ct)
    {
        // Both keys must match, so if the tenant's row belongs to another user nothing is updated
        // and no error follows; is_enabled is left as it is.
        const string sql = """
        UPDATE tenant_drive_connections
        SET
          root_folder_id = @RootFolderId,
          root_folder_name = @RootFolderName,
          updated_utc = now()
        WHERE tenant_id = @TenantId
          AND user_id = @UserId;
        """;

        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, UserId = userId, RootFolderId = rootFolderId, RootFolderName = rootFolderName }, _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }
}
