/*
 * Reads and writes tenant records and tenant-user memberships in PostgreSQL through Dapper,
 * running every command on the connection and transaction held by the injected unit of work. The
 * tenant reads share one projection: a CTE takes the latest expires_utc per created_tenant_id from
 * tenant_creation_credit_allocations and is left-joined, so tenants with no allocations still come
 * back with a null expiry. Columns are aliased to TenantRow property names and turned into Tenant
 * objects by MapRow. Writes update profile columns, insert tenants (turning a NIF unique violation
 * into a domain exception) and add memberships idempotently. Nothing here commits or rolls back;
 * that stays with the owner of the unit of work.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantRepository : ITenantRepository
{
    /// <summary>
    /// Supplies both Connection and Transaction to every command, so reads here see writes made
    /// earlier in the same transaction.
    /// </summary>
    private readonly IUnitOfWork _uow;
    public TenantRepository(IUnitOfWork uow) => _uow = uow;

    // Central row shape for tenant queries.
    private class TenantRow
    {
        /// <summary>
        /// Dapper fills these by matching column aliases to property names, so each SELECT alias
        /// must spell a property here exactly or that property keeps its initializer.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// The "company" initializer only applies when a result set has no EntityTypeRaw column;
        /// every tenant query in this class selects one.
        /// </summary>
        public string EntityTypeRaw { get; init; } = "company";
        public string? Nif { get; init; }
        public string? CompanyName { get; init; }
        public string? BusinessName { get; init; }
        public string? Address { get; init; }
        public string? PostalCode { get; init; }
        public string? City { get; init; }
        public string? CountryCode { get; init; }
        public string? SoftwareCertificationNumber { get; init; }
        public string? SoftwareId { get; init; }
        public string? SoftwareVersion { get; init; }
        /// <summary>
        /// Filled from the CTE's max(expires_utc); stays null when the tenant has no allocation
        /// rows, because of the left join.
        /// </summary>
        public DateTimeOffset? CreationCreditExpiresUtc { get; init; }
        public DateTimeOffset? CreatedUtc { get; init; }
        public DateTimeOffset? UpdatedUtc { get; init; }
    }

    /// <summary>
    /// Derives from TenantRow so the same MapRow call accepts it; RoleRaw receives the tu.role
    /// column of the membership query.
    /// </summary>
    private sealed class TenantWithRoleRow : TenantRow
    {
        public string RoleRaw { get; init; } = string.Empty;
    }

    /// <summary>
    /// Copies columns one to one, converting only the entity type through
    /// TenantEntityTypeMapper.FromDbValue. A new tenant column has to be added to TenantRow, to
    /// every SELECT alias list and here, or it silently stays empty.
    /// </summary>
    private static Tenant MapRow(TenantRow r) => new()
    {
        Id = r.Id, Name = r.Name,
        EntityType = TenantEntityTypeMapper.FromDbValue(r.EntityTypeRaw),
        Nif = r.Nif, CompanyName = r.CompanyName, BusinessName = r.BusinessName,
        Address = r.Address, PostalCode = r.PostalCode, City = r.City, CountryCode = r.CountryCode,
        SoftwareCertificationNumber = r.SoftwareCertificationNumber,
        SoftwareId = r.SoftwareId, SoftwareVersion = r.SoftwareVersion,
        CreationCreditExpiresUtc = r.CreationCreditExpiresUtc,
        CreatedUtc = r.CreatedUtc, UpdatedUtc = r.UpdatedUtc,
    };

    /// <summary>
    /// The inner join on tenant_users keeps only tenants the user belongs to, newest created_utc
    /// first. If a tenant has two allocations expiring at times T1 &lt; T2, the CTE reports T2.
    /// </summary>
    public async Task<IReadOnlyList<Tenant>> ListForUserAsync(string userId, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                with creation_credit_expiry as (
                    select
                        created_tenant_id,
                        max(expires_utc) as creation_credit_expires_utc
                    from tenant_creation_credit_allocations
                    group by created_tenant_id
                )
                select
                    t.id as Id,
                    t.name as Name,
                    t.entity_type as EntityTypeRaw,
                    t.nif as Nif,
                    t.company_name as CompanyName,
                    t.business_name as BusinessName,
                    t.address as Address,
                    t.postal_code as PostalCode,
                    t.city as City,
                    t.country_code as CountryCode,
                    t.software_certification_number as SoftwareCertificationNumber,
                    t.software_id as SoftwareId,
                    t.software_version as SoftwareVersion,
                    cce.creation_credit_expires_utc as CreationCreditExpiresUtc,
                    t.created_utc as CreatedUtc,
                    t.updated_utc as UpdatedUtc
                from tenant t
                join tenant_users tu on tu.tenant_id = t.id
                left join creation_credit_expiry cce on cce.created_tenant_id = t.id
                where tu.user_id = @UserId
                order by t.created_utc desc;
                """,
            parameters: new { UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // Maps each row through MapRow and materializes into a List so the caller gets a complete,
        // re-enumerable result.
        var rows = await _uow.Connection.QueryAsync<TenantRow>(cmd);
        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Same query as ListForUserAsync plus tu.role; each tenant is paired with the user's role in
    /// it.
    /// </summary>
    public async Task<IReadOnlyList<TenantMembership>> ListForUserWithRoleAsync(string userId, CancellationToken ct)
    {
        // Reuses MapRow via TenantWithRoleRow (RoleRaw is a sibling property, not a base-class member).
        var cmd = new CommandDefinition(
            commandText: """
                with creation_credit_expiry as (
                    select
                        created_tenant_id,
                        max(expires_utc) as creation_credit_expires_utc
                    from tenant_creation_credit_allocations
                    group by created_tenant_id
                )
                select
                    t.id as Id,
                    t.name as Name,
                    t.entity_type as EntityTypeRaw,
                    t.nif as Nif,
                    t.company_name as CompanyName,
                    t.business_name as BusinessName,
                    t.address as Address,
                    t.postal_code as PostalCode,
                    t.city as City,
                    t.country_code as CountryCode,
                    t.software_certification_number as SoftwareCertificationNumber,
                    t.software_id as SoftwareId,
                    t.software_version as SoftwareVersion,
                    cce.creation_credit_expires_utc as CreationCreditExpiresUtc,
                    t.created_utc as CreatedUtc,
                    t.updated_utc as UpdatedUtc,
                    tu.role as RoleRaw
                from tenant t
                join tenant_users tu on tu.tenant_id = t.id
                left join creation_credit_expiry cce on cce.created_tenant_id = t.id
                where tu.user_id = @UserId
                order by t.created_utc desc;
                """,
            parameters: new { UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        var rows = await _uow.Connection.QueryAsync<TenantWithRoleRow>(cmd);
        var list = new List<TenantMembership>();
        foreach (var r in rows)
        {
            // Matching is case-insensitive, so any casing of a member name parses; role text that
            // matches no member drops that tenant from the result instead of throwing, so the list
            // can be shorter than CountForUserAsync reports.
            if (!Enum.TryParse<TenantUserRole>(r.RoleRaw, ignoreCase: true, out var role))
                continue;

            list.Add(new TenantMembership { Tenant = MapRow(r), Role = role });
        }
        return list;
    }

    /// <summary>
    /// No membership join here, so any tenant is returned whatever user is asking; access checks
    /// have to happen before or after this call.
    /// </summary>
    public async Task<Tenant?> GetByIdAsync(string tenantId, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                with creation_credit_expiry as (
                    select
                        created_tenant_id,
                        max(expires_utc) as creation_credit_expires_utc
                    from tenant_creation_credit_allocations
                    group by created_tenant_id
                )
                select
                    t.id as Id,
                    t.name as Name,
                    t.entity_type as EntityTypeRaw,
                    t.nif as Nif,
                    t.company_name as CompanyName,
                    t.business_name as BusinessName,
                    t.address as Address,
                    t.postal_code as PostalCode,
                    t.city as City,
                    t.country_code as CountryCode,
                    t.software_certification_number as SoftwareCertificationNumber,
                    t.software_id as SoftwareId,
                    t.software_version as SoftwareVersion,
                    cce.creation_credit_expires_utc as CreationCreditExpiresUtc,
                    t.created_utc as CreatedUtc,
                    t.updated_utc as UpdatedUtc
                from tenant t
                left join creation_credit_expiry cce on cce.created_tenant_id = t.id
                where t.id = @TenantId;
                """,
            parameters: new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // Zero rows gives null; more than one row makes QuerySingleOrDefaultAsync throw.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<TenantRow>(cmd);
        return row is null ? null : MapRow(row);
    }

    /// <summary>
    /// Exact, case-sensitive match on the stored nif; a null nif matches nothing because SQL "=
    /// null" is never true.
    /// </summary>
    public async Task<Tenant?> GetByNifAsync(string nif, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                with creation_credit_expiry as (
                    select
                        created_tenant_id,
                        max(expires_utc) as creation_credit_expires_utc
                    from tenant_creation_credit_allocations
                    group by created_tenant_id
                )
                select
                    t.id as Id,
                    t.name as Name,
                    t.entity_type as EntityTypeRaw,
                    t.nif as Nif,
                    t.company_name as CompanyName,
                    t.business_name as BusinessName,
                    t.address as Address,
                    t.postal_code as PostalCode,
                    t.city as City,
                    t.country_code as CountryCode,
                    t.software_certification_number as SoftwareCertificationNumber,
                    t.software_id as SoftwareId,
                    t.software_version as SoftwareVersion,
                    cce.creation_credit_expires_utc as CreationCreditExpiresUtc,
                    t.created_utc as CreatedUtc,
                    t.updated_utc as UpdatedUtc
                from tenant t
                left join creation_credit_expiry cce on cce.created_tenant_id = t.id
                where t.nif = @Nif;
                """,
            parameters: new { Nif = nif },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // If two tenants ever share a NIF this call throws instead of picking one.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<TenantRow>(cmd);
        return row is null ? null : MapRow(row);
    }

    public async Task<IReadOnlyList<Tenant>> ListByIdsAsync(
        IReadOnlyCollection<string> tenantIds,
        CancellationToken ct)
    {
        // Returns before touching the database, since an empty array would match nothing anyway.
        if (tenantIds.Count == 0)
        {
            return [];
        }

        // The ids go as one array parameter compared with any(), so the SQL text stays the same
        // for any count. Unknown ids are skipped, duplicates yield one row per tenant, and no
        // order is applied, so callers must not rely on input order.
        var cmd = new CommandDefinition(
            commandText: """
                with creation_credit_expiry as (
                    select
                        created_tenant_id,
                        max(expires_utc) as creation_credit_expires_utc
                    from tenant_creation_credit_allocations
                    group by created_tenant_id
                )
                select
                    t.id as Id,
                    t.name as Name,
                    t.entity_type as EntityTypeRaw,
                    t.nif as Nif,
                    t.company_name as CompanyName,
                    t.business_name as BusinessName,
                    t.address as Address,
                    t.postal_code as PostalCode,
                    t.city as City,
                    t.country_code as CountryCode,
                    t.software_certification_number as SoftwareCertificationNumber,
                    t.software_id as SoftwareId,
                    t.software_version as SoftwareVersion,
                    cce.creation_credit_expires_utc as CreationCreditExpiresUtc,
                    t.created_utc as CreatedUtc,
                    t.updated_utc as UpdatedUtc
                from tenant t
                left join creation_credit_expiry cce on cce.created_tenant_id = t.id
                where t.id = any(@TenantIds);
                """,
            parameters: new { TenantIds = tenantIds.ToArray() },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        var rows = await _uow.Connection.QueryAsync<TenantRow>(cmd);
        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Overwrites every listed column, so a null argument clears that column rather than keeping
    /// its value; only country_code falls back, to 'PT', when countryCode is null. entity_type and
    /// created_utc are left untouched and updated_utc becomes now().
    /// </summary>
    public async Task UpdateAsync(
        string tenantId,
        string? name,
        string? nif,
        string? companyName,
        string? businessName,
        string? address,
        string? postalCode,
        string? city,
        string? countryCode,
        string? softwareCertificationNumber,
        string? softwareId,
        string? softwareVersion,
        CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                update tenant
                set name = @Name,
                    nif = @Nif,
                    company_name = @CompanyName,
                    business_name = @BusinessName,
                    address = @Address,
                    postal_code = @PostalCode,
                    city = @City,
                    country_code = coalesce(@CountryCode, 'PT'),
                    software_certification_number = @SoftwareCertificationNumber,
                    software_id = @SoftwareId,
                    software_version = @SoftwareVersion,
                    updated_utc = now()
                where id = @TenantId;
                """,
            parameters: new
            {
                TenantId = tenantId,
                Name = name,
                Nif = nif,
                CompanyName = companyName,
                BusinessName = businessName,
                Address = address,
                PostalCode = postalCode,
                City = city,
                CountryCode = countryCode,
                SoftwareCertificationNumber = softwareCertificationNumber,
                SoftwareId = softwareId,
                SoftwareVersion = softwareVersion
            },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // The affected row count is discarded, so an unknown tenantId completes without error.
        await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Inserts only id, name, entity_type and nif; the entity type is written in its database form
    /// via TenantEntityTypeMapper.ToDbValue, and the remaining profile columns are filled later by
    /// UpdateAsync.
    /// </summary>
    public async Task CreateAsync(Tenant tenant, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                insert into tenant (id, name, entity_type, nif)
                values (@Id, @Name, @EntityType, @Nif);
                """,
            parameters: new
            {
                Id = tenant.Id,
                Name = tenant.Name,
                EntityType = TenantEntityTypeMapper.ToDbValue(tenant.EntityType),
                Nif = tenant.Nif
            },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // Only a unique violation on ux_tenants_nif is translated; other failures, including a
        // duplicate id, propagate as the raw PostgresException. After either, PostgreSQL marks an
        // open transaction as aborted and later commands in it fail until rollback.
        try
        {
            await _uow.Connection.ExecuteAsync(cmd);
        }
        catch (PostgresException ex)
            when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                  string.Equals(ex.ConstraintName, "ux_tenants_nif", StringComparison.Ordinal))
        {
            // A null Nif is reported as an empty string so the exception always carries a value.
            throw new TenantNifConflictException(tenant.Nif ?? string.Empty);
        }
    }

    /// <summary>
    /// Counts membership rows, not tenants, and includes rows whose role ListForUserWithRoleAsync
    /// would skip.
    /// </summary>
    public async Task<int> CountForUserAsync(string userId, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                select count(*)
                from tenant_users
                where user_id = @UserId;
                """,
            parameters: new { UserId = userId },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        return await _uow.Connection.ExecuteScalarAsync<int>(cmd);
    }

    /// <summary>
    /// The role goes as its enum member name and is cast to the tenant_user_role database type, so
    /// the C# names must match the database labels exactly; PostgreSQL enum labels are
    /// case-sensitive.
    /// </summary>
    public async Task AddUserAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                insert into tenant_users (
                    tenant_id, user_id, role, created_utc, updated_utc
                )
                values (
                    @TenantId, @UserId, @Role::tenant_user_role, now(), now()
                )
                on conflict do nothing;
                """,
            parameters: new
            {
                TenantId = tenantId,
                UserId = userId,
                Role = role.ToString()
            },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Not async itself; it returns ReadRoleAsync's task directly. The role is cast to text so
    /// Dapper can read it as a plain string.
    /// </summary>
    public Task<TenantUserRole?> GetUserRoleAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = "select cast(role as text) as Role\nfrom tenant_users\nwhere tenant_id = @TenantId\n  and user_id = @UserId;";
        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, UserId = userId },
            transaction: _uow.Transaction, cancellationToken: ct);
        return ReadRoleAsync(cmd);
    }

    private async Task<TenantUserRole?> ReadRoleAsync(CommandDefinition cmd)
    {
        // Null when the user has no membership in the tenant; blank or unparseable role text also
        // yields null, so callers cannot tell a missing membership from an unknown role.
        var raw = await _uow.Connection.QuerySingleOrDefaultAsync<string>(cmd);
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : Enum.TryParse<TenantUserRole>(raw, ignoreCase: true, out var role)
                ? role
                : null;
    }

    /// <summary>
    /// Searches and returns company_name when present, otherwise name. The query is wrapped in % on
    /// both sides and matched with ilike, so "lis" matches "Lisboa Lda" in any case; % or _ typed
    /// by the user act as wildcards, and an empty query matches every tenant up to limit.
    /// </summary>
    public async Task<IReadOnlyList<(string TenantId, string Name)>> SearchByNameAsync(
        string query, int limit, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                select
                    id,
                    coalesce(company_name, name) as name
                from tenant
                where coalesce(company_name, name) ilike @Pattern
                order by coalesce(company_name, name)
                limit @Limit;
                """,
            parameters: new { Pattern = $"%{query}%", Limit = limit },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // Dapper fills value tuples by column position, so id must stay first and the display name
        // second in the SELECT.
        var rows = await _uow.Connection.QueryAsync<(string TenantId, string Name)>(cmd);
        return rows.ToList();
    }

    /// <summary>
    /// excludeTenantId lets an edit ignore the tenant's own row: with tenant X holding NIF n, (n,
    /// X) gives false and (n, null) gives true. The check and a later write are separate
    /// statements, so another insert can still land between them; CreateAsync's catch covers that
    /// for inserts.
    /// </summary>
    public async Task<bool> ExistsByNifAsync(string nif, string? excludeTenantId, CancellationToken ct)
    {
        var cmd = new CommandDefinition(
            commandText: """
                select exists (
                    select 1
                    from tenant
                    where nif = @Nif
                      and (@ExcludeTenantId is null or id <> @ExcludeTenantId)
                );
                """,
            parameters: new { Nif = nif, ExcludeTenantId = excludeTenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        return await _uow.Connection.ExecuteScalarAsync<bool>(cmd);
    }
}
