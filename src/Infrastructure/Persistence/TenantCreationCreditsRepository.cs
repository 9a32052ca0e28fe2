/*
 * Stores and reads tenant-creation package definitions and the credit grants, consumptions and
 * allocations tied to them, using Dapper over the unit of work's connection. Every command passes
 * the unit of work's current transaction, so these writes commit or roll back together with
 * whatever else the caller does in that transaction. Package methods serve a catalog and admin
 * editing. Grant methods list a tenant's usable grants with the soonest expiry first and decrement
 * slots with a conditional update. Consumption and allocation rows are written separately, so
 * callers combine those steps within one transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// One instance implements both the credit interface and the package admin interface, so both share
/// the same unit of work.
/// </summary>
public sealed class TenantCreationCreditsRepository
    : ITenantCreationCreditsRepository,
        ITenantCreationPackageAdminRepository
{
    /// <summary>
    /// Connection and Transaction are read from this object on every call rather than cached, so
    /// each command enlists in whichever transaction is open at that moment.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public TenantCreationCreditsRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<TenantCreationPackageDefinition>> ListActivePackagesAsync(CancellationToken ct)
    {
        // Same as ListPackagesAsync with includeInactive false, which returns active packages
        // only.
        return await ListPackagesAsync(false, ct);
    }

    public async Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPackagesAsync(
        bool includeInactive,
        CancellationToken ct)
    {
        // The two SQL texts differ only by the is_active filter. Column aliases match the property
        // names, which is how Dapper maps each row onto TenantCreationPackageDefinition. Both
        // return the newest packages first.
        var sql = includeInactive
            ? """
              select id as Id,
                     key as Key,
                     name as Name,
                     type as Type,
                     price_eur as PriceEur,
                     stripe_price_id as StripePriceId,
                     additional_tenant_slots as AdditionalTenantSlots,
                     validity_days as ValidityDays,
                     is_active as IsActive,
                     notes as Notes,
                     created_utc as CreatedUtc,
                     updated_utc as UpdatedUtc
              from tenant_creation_package_definitions
              order by created_utc desc;
              """
            : """
              select id as Id,
                     key as Key,
                     name as Name,
                     type as Type,
                     price_eur as PriceEur,
                     stripe_price_id as StripePriceId,
                     additional_tenant_slots as AdditionalTenantSlots,
                     validity_days as ValidityDays,
                     is_active as IsActive,
                     notes as Notes,
                     created_utc as CreatedUtc,
                     updated_utc as UpdatedUtc
              from tenant_creation_package_definitions
              where is_active = true
              order by created_utc desc;
              """;

        var rows = await _uow.Connection.QueryAsync<TenantCreationPackageDefinition>(
            new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }

    public async Task<IReadOnlyList<TenantCreationPackageDefinition>> ListPaidPublicPackagesAsync(
        CancellationToken ct)
    {
        // Returns only active rows whose stored type text equals 'paid_public', cheapest first.
        // Packages with the same price are ordered newest first.
        const string sql = """
                           select id as Id,
                                  key as Key,
                                  name as Name,
                                  type as Type,
                                  price_eur as PriceEur,
                                  stripe_price_id as StripePriceId,
                                  additional_tenant_slots as AdditionalTenantSlots,
                                  validity_days as ValidityDays,
                                  is_active as IsActive,
                                  notes as Notes,
                                  created_utc as CreatedUtc,
                                  updated_utc as UpdatedUtc
                           from tenant_creation_package_definitions
                           where is_active = true
                             and type = 'paid_public'
                           order by price_eur asc, created_utc desc;
                           """;

        var rows = await _uow.Connection.QueryAsync<TenantCreationPackageDefinition>(
            new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }

    public Task<TenantCreationPackageDefinition?> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct)
    {
        // Returns null when no row has the id. The limit 1 keeps QuerySingleOrDefaultAsync from
        // throwing on more than one row. The Dapper task is returned directly, without await.
        const string sql = """
                           select id as Id,
                                  key as Key,
                                  name as Name,
                                  type as Type,
                                  price_eur as PriceEur,
                                  stripe_price_id as StripePriceId,
                                  additional_tenant_slots as AdditionalTenantSlots,
                                  validity_days as ValidityDays,
                                  is_active as IsActive,
                                  notes as Notes,
                                  created_utc as CreatedUtc,
                                  updated_utc as UpdatedUtc
                           from tenant_creation_package_definitions
                           where id = @Id
                           limit 1;
                           """;

        return _uow.Connection.QuerySingleOrDefaultAsync<TenantCreationPackageDefinition>(
            new CommandDefinition(sql, new { Id = packageDefinitionId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<Guid> InsertPackageAsync(TenantCreationPackageDefinition package, CancellationToken ct)
    {
        // Same behaviour as CreatePackageAsync, including the generated id.
        return await CreatePackageAsync(package, ct);
    }

    public async Task<Guid> CreatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct)
    {
        // Guid.Empty means "assign one": a new Guid is generated, otherwise the caller's id is
        // kept. The id is returned so the caller learns the generated value.
        var id = package.Id == Guid.Empty ? Guid.NewGuid() : package.Id;
        // Taken once so that CreatedUtc and UpdatedUtc get the identical instant when both are
        // unset.
        var now = DateTimeOffset.UtcNow;

        const string sql = """
                           insert into tenant_creation_package_definitions
                           (
                               id, key, name, type, price_eur, stripe_price_id,
                               additional_tenant_slots, validity_days,
                               is_active, notes, created_utc, updated_utc
                           )
                           values
                           (
                               @Id, @Key, @Name, @Type, @PriceEur, @StripePriceId,
                               @AdditionalTenantSlots, @ValidityDays,
                               @IsActive, @Notes, @CreatedUtc, @UpdatedUtc
                           );
                           """;

        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                Id = id,
                package.Key,
                package.Name,
                Type = package.Type.ToString(),
                package.PriceEur,
                package.StripePriceId,
                package.AdditionalTenantSlots,
                package.ValidityDays,
                package.IsActive,
                package.Notes,
                CreatedUtc = package.CreatedUtc == default ? now : package.CreatedUtc,
                UpdatedUtc = package.UpdatedUtc == default ? now : package.UpdatedUtc
            },
            _uow.Transaction,
            cancellationToken: ct));

        return id;
    }

    public async Task<bool> UpdatePackageAsync(TenantCreationPackageDefinition package, CancellationToken ct)
    {
        // Every column except id and created_utc is overwritten. updated_utc comes from the
        // database's now() rather than the application clock, unlike the insert paths.
        const string sql = """
                           update tenant_creation_package_definitions
                           set key = @Key,
                               name = @Name,
                               type = @Type,
                               price_eur = @PriceEur,
                               stripe_price_id = @StripePriceId,
                               additional_tenant_slots = @AdditionalTenantSlots,
                               validity_days = @ValidityDays,
                               is_active = @IsActive,
                               notes = @Notes,
                               updated_utc = now()
                           where id = @Id;
                           """;

        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                package.Id,
                package.Key,
                package.Name,
                Type = package.Type.ToString(),
                package.PriceEur,
                package.StripePriceId,
                package.AdditionalTenantSlots,
                package.ValidityDays,
                package.IsActive,
                package.Notes
            },
            _uow.Transaction,
            cancellationToken: ct));

        // False when no row has package.Id. For example, updating with an unknown or empty id
        // affects 0 rows and returns false instead of throwing.
        return affected > 0;
    }

    public async Task<Guid> InsertGrantAsync(TenantCreationCreditGrant grant, CancellationToken ct)
    {
        // Same id rule as packages: Guid.Empty gets a new Guid, and that id is returned.
        var id = grant.Id == Guid.Empty ? Guid.NewGuid() : grant.Id;
        var now = DateTimeOffset.UtcNow;

        const string sql = """
                           insert into tenant_creation_credit_grants
                           (
                               id, package_definition_id, tenant_id,
                               source,
                               initial_additional_tenant_slots, remaining_additional_tenant_slots,
                               granted_by_user_id, external_reference, granted_utc, expires_utc, updated_utc
                           )
                           values
                           (
                               @Id, @PackageDefinitionId, @TenantId,
                               @Source,
                               @InitialAdditionalTenantSlots, @RemainingAdditionalTenantSlots,
                               @GrantedByUserId, @ExternalReference, @GrantedUtc, @ExpiresUtc, @UpdatedUtc
                           );
                           """;

        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                Id = id,
                grant.PackageDefinitionId,
                grant.TenantId,
                Source = grant.Source.ToString(),
                grant.InitialAdditionalTenantSlots,
                grant.RemainingAdditionalTenantSlots,
                grant.GrantedByUserId,
                grant.ExternalReference,
                GrantedUtc = grant.GrantedUtc == default ? now : grant.GrantedUtc,
                grant.ExpiresUtc,
                UpdatedUtc = now
            },
            _uow.Transaction,
            cancellationToken: ct));

        return id;
    }

    public async Task<IReadOnlyList<TenantCreationCreditGrant>> ListActiveGrantsAsync(
        string tenantId,
        DateTimeOffset asOfUtc,
        CancellationToken ct)
    {
        // A grant is returned only if it belongs to the tenant, has slots left and expires
        // strictly after asOfUtc. A grant expiring exactly at asOfUtc is excluded. Rows are sorted
        // by soonest expiry, then oldest grant, so a caller taking grants from the front spends
        // credits that lapse first.
        const string sql = """
                           select id as Id,
                                  package_definition_id as PackageDefinitionId,
                                  tenant_id as TenantId,
                                  source as Source,
                                  initial_additional_tenant_slots as InitialAdditionalTenantSlots,
                                  remaining_additional_tenant_slots as RemainingAdditionalTenantSlots,
                                  granted_by_user_id as GrantedByUserId,
                                  external_reference as ExternalReference,
                                  granted_utc as GrantedUtc,
                                  expires_utc as ExpiresUtc
                           from tenant_creation_credit_grants
                           where tenant_id = @TenantId
                             and expires_utc > @AsOfUtc
                             and remaining_additional_tenant_slots > 0
                           order by expires_utc asc, granted_utc asc;
                           """;

        var rows = await _uow.Connection.QueryAsync<TenantCreationCreditGrant>(new CommandDefinition(
            sql, new { TenantId = tenantId, AsOfUtc = asOfUtc }, _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }

    public async Task<bool> TryConsumeAsync(
        Guid grantId,
        int quantity,
        DateTimeOffset consumedUtc,
        CancellationToken ct)
    {
        // Zero or negative quantities succeed without touching the database. The row is left
        // unchanged and nothing is recorded.
        if (quantity <= 0)
            return true;

        // The expiry and balance checks sit in the WHERE clause of the same statement that
        // decrements, so this method never drives remaining below zero. For example, with 2 slots
        // left, quantity 3 matches no row and returns false. Quantity 2 leaves 0, returns true,
        // and the grant then drops out of ListActiveGrantsAsync. Expiry is judged against
        // consumedUtc, not the current clock.
        const string sql = """
                           update tenant_creation_credit_grants
                           set remaining_additional_tenant_slots = remaining_additional_tenant_slots - @Quantity,
                               updated_utc = @ConsumedUtc
                           where id = @GrantId
                             and expires_utc > @ConsumedUtc
                             and remaining_additional_tenant_slots >= @Quantity;
                           """;

        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                GrantId = grantId,
                quantity,
                ConsumedUtc = consumedUtc
            },
            _uow.Transaction,
            cancellationToken: ct));

        // False covers three cases: an unknown grant, a grant expired at consumedUtc, or too few
        // remaining slots. The caller cannot tell these cases apart.
        return affected > 0;
    }

    public Task InsertConsumptionAsync(TenantCreationCreditConsumption consumption, CancellationToken ct)
    {
        // Writes the consumption record only; the slot decrement is TryConsumeAsync's job. No id
        // is generated here, so the caller must set consumption.Id.
        const string sql = """
                           insert into tenant_creation_credit_consumptions
                           (
                               id, grant_id, tenant_id, created_tenant_id,
                               quantity, reason, reference_id, consumed_utc
                           )
                           values
                           (
                               @Id, @GrantId, @TenantId, @CreatedTenantId,
                               @Quantity, @Reason, @ReferenceId, @ConsumedUtc
                           );
                           """;

        // Dapper's affected-row count is returned as a plain Task, so callers cannot see it.
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                consumption.Id,
                consumption.GrantId,
                consumption.TenantId,
                consumption.CreatedTenantId,
                consumption.Quantity,
                consumption.Reason,
                consumption.ReferenceId,
                consumption.ConsumedUtc
            },
            _uow.Transaction,
            cancellationToken: ct));
    }

    public Task InsertAllocationAsync(TenantCreationCreditAllocation allocation, CancellationToken ct)
    {
        // Records the link between a grant, the owning tenant and the tenant created from it, with
        // its own granted and expiry times. As with consumptions, Id comes from the caller and no
        // slots are changed.
        const string sql = """
                           insert into tenant_creation_credit_allocations
                           (
                               id, grant_id, tenant_id, created_tenant_id,
                               granted_utc, expires_utc
                           )
                           values
                           (
                               @Id, @GrantId, @TenantId, @CreatedTenantId,
                               @GrantedUtc, @ExpiresUtc
                           );
                           """;

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                allocation.Id,
                allocation.GrantId,
                allocation.TenantId,
                allocation.CreatedTenantId,
                allocation.GrantedUtc,
                allocation.ExpiresUtc
            },
            _uow.Transaction,
            cancellationToken: ct));
    }

    public async Task<IReadOnlyList<TenantCreationCreditGrantSummary>> ListRecentGrantsAsync(
        int limit,
        CancellationToken ct)
    {
        // The inner join to package definitions omits grants whose package row is missing. The
        // left joins keep grants with no matching tenant or granting user, leaving TenantName and
        // GrantedByUserEmail null. "user" is quoted because it is a reserved word in SQL.
        const string sql = """
                           select
                               g.id as Id,
                               g.package_definition_id as PackageDefinitionId,
                               p.name as PackageName,
                               p.key as PackageKey,
                               g.tenant_id as TenantId,
                               t.name as TenantName,
                               g.source as Source,
                               g.initial_additional_tenant_slots as InitialAdditionalTenantSlots,
                               g.remaining_additional_tenant_slots as RemainingAdditionalTenantSlots,
                               g.granted_by_user_id as GrantedByUserId,
                               gu.email as GrantedByUserEmail,
                               g.external_reference as ExternalReference,
                               g.granted_utc as GrantedUtc,
                               g.expires_utc as ExpiresUtc
                           from tenant_creation_credit_grants g
                           join tenant_creation_package_definitions p on p.id = g.package_definition_id
                           left join tenant t on t.id = g.tenant_id
                           left join "user" gu on gu.id = g.granted_by_user_id
                           order by g.granted_utc desc
                           limit @Limit;
                           """;

        // limit is passed straight into LIMIT, and results come newest grant first.
        var rows = await _uow.Connection.QueryAsync<TenantCreationCreditGrantSummary>(new CommandDefinition(
            sql, new { Limit = limit }, _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }
}
