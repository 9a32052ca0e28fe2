/*
 * Reads and writes user capacity packages (catalog entries that add user slots), per-tenant credit
 * grants that carry a remaining slot balance, and records of slots consumed from those grants, all
 * through Dapper. Every command runs on the connection and transaction of the shared unit of work,
 * so several calls can be committed or rolled back together by the caller. A typical consumption
 * path lists a tenant's active grants, calls TryConsumeAsync on one, then calls
 * InsertConsumptionAsync to log it; nothing here ties those two writes together, so they stay in
 * step only if the caller runs them in one transaction. Enum values are stored as their ToString
 * names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence
{
    /// <summary>
    /// Serves both the tenant-facing and the admin interface from one class, and holds no state
    /// besides the unit of work.
    /// </summary>
    public sealed class UserCapacityCreditsRepository : IUserCapacityCreditsRepository, IUserCapacityPackageAdminRepository
    {
        /// <summary>
        /// Every command passes _uow.Transaction so it joins whatever transaction is open; this
        /// class never opens, commits or disposes it.
        /// </summary>
        private readonly IUnitOfWork _uow;

        public UserCapacityCreditsRepository(IUnitOfWork uow)
        {
            _uow = uow;
        }


        /// <summary>
        /// Same as ListPackagesAsync with includeInactive false, so only rows with is_active true
        /// come back.
        /// </summary>
        public async Task<IReadOnlyList<UserCapacityPackageDefinition>> ListActivePackagesAsync(CancellationToken ct)
        {
            return await ListPackagesAsync(false, ct);
        }

        public async Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPackagesAsync(
            bool includeInactive,
            CancellationToken ct)
        {
            // The two SQL texts differ only in the is_active filter; both return newest first. The
            // column aliases must match the property names for Dapper's mapping, so renaming a
            // property means changing the alias in each query in this class.
            var sql = includeInactive
                ? @"select id as Id,
       key as Key,
       name as Name,
       type as Type,
       price_eur as PriceEur,
       stripe_price_id as StripePriceId,
       additional_user_slots as AdditionalUserSlots,
       validity_days as ValidityDays,
       is_active as IsActive,
       notes as Notes,
       created_utc as CreatedUtc,
       updated_utc as UpdatedUtc
from user_capacity_package_definitions
order by created_utc desc;"
                : @"select id as Id,
       key as Key,
       name as Name,
       type as Type,
       price_eur as PriceEur,
       stripe_price_id as StripePriceId,
       additional_user_slots as AdditionalUserSlots,
       validity_days as ValidityDays,
       is_active as IsActive,
       notes as Notes,
       created_utc as CreatedUtc,
       updated_utc as UpdatedUtc
from user_capacity_package_definitions
where is_active = true
order by created_utc desc;";

            var rows = await _uow.Connection.QueryAsync<UserCapacityPackageDefinition>(
                new CommandDefinition(
                    sql,
                    transaction: _uow.Transaction,
                    cancellationToken: ct));

            return rows.AsList();
        }

        /// <summary>
        /// Only active rows whose type column holds the exact literal paid_public are returned,
        /// cheapest first, with equal prices ordered newest first.
        /// </summary>
        public async Task<IReadOnlyList<UserCapacityPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct)
        {
            const string sql = @"select id as Id,
       key as Key,
       name as Name,
       type as Type,
       price_eur as PriceEur,
       stripe_price_id as StripePriceId,
       additional_user_slots as AdditionalUserSlots,
       validity_days as ValidityDays,
       is_active as IsActive,
       notes as Notes,
       created_utc as CreatedUtc,
       updated_utc as UpdatedUtc
from user_capacity_package_definitions
where is_active = true
  and type = 'paid_public'
order by price_eur asc, created_utc desc;";

            var rows = await _uow.Connection.QueryAsync<UserCapacityPackageDefinition>(
                new CommandDefinition(
                    sql,
                    transaction: _uow.Transaction,
                    cancellationToken: ct));

            return rows.AsList();
        }

        /// <summary>
        /// Returns null when no row has this id, and does not filter on is_active, so inactive
        /// packages are still returned.
        /// </summary>
        public Task<UserCapacityPackageDefinition?> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct)
        {
            const string sql = @"select id as Id,
       key as Key,
       name as Name,
       type as Type,
       price_eur as PriceEur,
       stripe_price_id as StripePriceId,
       additional_user_slots as AdditionalUserSlots,
       validity_days as ValidityDays,
       is_active as IsActive,
       notes as Notes,
       created_utc as CreatedUtc,
       updated_utc as UpdatedUtc
from user_capacity_package_definitions
where id = @Id
limit 1;";

            return _uow.Connection.QuerySingleOrDefaultAsync<UserCapacityPackageDefinition>(
                new CommandDefinition(
                    sql,
                    new { Id = packageDefinitionId },
                    _uow.Transaction,
                    cancellationToken: ct));
        }

        /// <summary>
        /// Behaves exactly like CreatePackageAsync and returns the same id.
        /// </summary>
        public async Task<Guid> InsertPackageAsync(UserCapacityPackageDefinition package, CancellationToken ct)
        {
            return await CreatePackageAsync(package, ct);
        }

        public async Task<Guid> CreatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct)
        {
            // An empty id is replaced by a fresh Guid, so callers must use the returned id rather
            // than package.Id to find the row afterwards.
            var id = package.Id == Guid.Empty ? Guid.NewGuid() : package.Id;
            // One timestamp feeds both defaults, so a package with neither time set gets equal
            // created and updated values.
            var now = DateTimeOffset.UtcNow;

            const string sql = @"insert into user_capacity_package_definitions
(
    id, key, name, type, price_eur, stripe_price_id,
    additional_user_slots, validity_days,
    is_active, notes, created_utc, updated_utc
)
values
(
    @Id, @Key, @Name, @Type, @PriceEur, @StripePriceId,
    @AdditionalUserSlots, @ValidityDays,
    @IsActive, @Notes, @CreatedUtc, @UpdatedUtc
);";

            // Type is written as the enum name text; CreatedUtc and UpdatedUtc are kept when the
            // caller set them and fall back to now when they are default.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        Id = id,
                        Key = package.Key,
                        Name = package.Name,
                        Type = package.Type.ToString(),
                        PriceEur = package.PriceEur,
                        StripePriceId = package.StripePriceId,
                        AdditionalUserSlots = package.AdditionalUserSlots,
                        ValidityDays = package.ValidityDays,
                        IsActive = package.IsActive,
                        Notes = package.Notes,
                        CreatedUtc = package.CreatedUtc == default ? now : package.CreatedUtc,
                        UpdatedUtc = package.UpdatedUtc == default ? now : package.UpdatedUtc
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            return id;
        }

        /// <summary>
        /// Overwrites every editable column from the passed object, so fields left unset on it are
        /// written as such; created_utc is untouched and updated_utc comes from the database clock,
        /// not the application clock used on insert.
        /// </summary>
        public async Task<bool> UpdatePackageAsync(UserCapacityPackageDefinition package, CancellationToken ct)
        {
            const string sql = @"update user_capacity_package_definitions
set key = @Key,
    name = @Name,
    type = @Type,
    price_eur = @PriceEur,
    stripe_price_id = @StripePriceId,
    additional_user_slots = @AdditionalUserSlots,
    validity_days = @ValidityDays,
    is_active = @IsActive,
    notes = @Notes,
    updated_utc = now()
where id = @Id;";

            var rows = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        Id = package.Id,
                        Key = package.Key,
                        Name = package.Name,
                        Type = package.Type.ToString(),
                        PriceEur = package.PriceEur,
                        StripePriceId = package.StripePriceId,
                        AdditionalUserSlots = package.AdditionalUserSlots,
                        ValidityDays = package.ValidityDays,
                        IsActive = package.IsActive,
                        Notes = package.Notes
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            // False means no row had package.Id, so nothing was changed.
            return rows > 0;
        }

        /// <summary>
        /// Applies the same empty-id rule as package creation; initial and remaining slot counts
        /// are stored exactly as given, with no check between them.
        /// </summary>
        public async Task<Guid> InsertGrantAsync(UserCapacityCreditGrant grant, CancellationToken ct)
        {
            var id = grant.Id == Guid.Empty ? Guid.NewGuid() : grant.Id;
            // updated_utc is always this moment, while granted_utc only falls back to it when the
            // grant's own value is default.
            var now = DateTimeOffset.UtcNow;

            const string sql = @"insert into user_capacity_credit_grants
(
    id, package_definition_id, tenant_id,
    source,
    initial_additional_user_slots, remaining_additional_user_slots,
    granted_by_user_id, external_reference, granted_utc, expires_utc, updated_utc
)
values
(
    @Id, @PackageDefinitionId, @TenantId,
    @Source,
    @InitialAdditionalUserSlots, @RemainingAdditionalUserSlots,
    @GrantedByUserId, @ExternalReference, @GrantedUtc, @ExpiresUtc, @UpdatedUtc
);";

            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        Id = id,
                        PackageDefinitionId = grant.PackageDefinitionId,
                        TenantId = grant.TenantId,
                        Source = grant.Source.ToString(),
                        InitialAdditionalUserSlots = grant.InitialAdditionalUserSlots,
                        RemainingAdditionalUserSlots = grant.RemainingAdditionalUserSlots,
                        GrantedByUserId = grant.GrantedByUserId,
                        ExternalReference = grant.ExternalReference,
                        GrantedUtc = grant.GrantedUtc == default ? now : grant.GrantedUtc,
                        ExpiresUtc = grant.ExpiresUtc,
                        UpdatedUtc = now
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            return id;
        }

        /// <summary>
        /// A grant counts as active only if it expires strictly after asOfUtc and still has slots
        /// left. Ordering by soonest expiry, then oldest grant, lets a caller consume in list order
        /// and spend the credits closest to expiring first; for example, a grant expiring in 5 days
        /// is listed before one expiring in 30.
        /// </summary>
        public async Task<IReadOnlyList<UserCapacityCreditGrant>> ListActiveGrantsAsync(
            string tenantId,
            DateTimeOffset asOfUtc,
            CancellationToken ct)
        {
            const string sql = @"select id as Id,
       package_definition_id as PackageDefinitionId,
       tenant_id as TenantId,
       source as Source,
       initial_additional_user_slots as InitialAdditionalUserSlots,
       remaining_additional_user_slots as RemainingAdditionalUserSlots,
       granted_by_user_id as GrantedByUserId,
       external_reference as ExternalReference,
       granted_utc as GrantedUtc,
       expires_utc as ExpiresUtc
from user_capacity_credit_grants
where tenant_id = @TenantId
  and expires_utc > @AsOfUtc
  and remaining_additional_user_slots > 0
order by
    expires_utc asc,
    granted_utc asc;";

            var rows = await _uow.Connection.QueryAsync<UserCapacityCreditGrant>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        TenantId = tenantId,
                        AsOfUtc = asOfUtc
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            return rows.AsList();
        }

        /// <summary>
        /// Decrements a grant's remaining slots in a single conditional update, so the balance
        /// check and the write happen in the same statement. Example: remaining 3, quantity 2
        /// leaves 1 and returns true; remaining 1, quantity 2 matches no row, changes nothing and
        /// returns false. No consumption record is written here.
        /// </summary>
        public async Task<bool> TryConsumeAsync(
            Guid grantId,
            int quantity,
            DateTimeOffset consumedUtc,
            CancellationToken ct)
        {
            // Zero or negative quantities report success without touching the database.
            if (quantity <= 0)
            {
                return true;
            }

            const string sql = @"update user_capacity_credit_grants
set remaining_additional_user_slots = remaining_additional_user_slots - @Quantity,
    updated_utc = @ConsumedUtc
where id = @GrantId
  and expires_utc > @ConsumedUtc
  and remaining_additional_user_slots >= @Quantity;";

            var rows = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        GrantId = grantId,
                        Quantity = quantity,
                        ConsumedUtc = consumedUtc
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            // False covers an unknown grant, a grant already expired at consumedUtc and a grant
            // with too few slots, and the result does not say which one applied.
            return rows > 0;
        }

        /// <summary>
        /// Writes the consumption exactly as given, including its Id; unlike the other inserts, no
        /// id or timestamp is filled in here. The affected-row count is discarded because the task
        /// is returned as a plain Task.
        /// </summary>
        public Task InsertConsumptionAsync(UserCapacityCreditConsumption consumption, CancellationToken ct)
        {
            const string sql = @"insert into user_capacity_credit_consumptions
(
    id, grant_id, tenant_id, user_id,
    quantity, reason, reference_id, consumed_utc
)
values
(
    @Id, @GrantId, @TenantId, @UserId,
    @Quantity, @Reason, @ReferenceId, @ConsumedUtc
);";

            return _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        Id = consumption.Id,
                        GrantId = consumption.GrantId,
                        TenantId = consumption.TenantId,
                        UserId = consumption.UserId,
                        Quantity = consumption.Quantity,
                        Reason = consumption.Reason,
                        ReferenceId = consumption.ReferenceId,
                        ConsumedUtc = consumption.ConsumedUtc
                    },
                    _uow.Transaction,
                    cancellationToken: ct));
        }

        /// <summary>
        /// The inner join drops grants whose package row is missing, while the left joins keep
        /// grants with no matching tenant or user and leave TenantName or GrantedByUserEmail null.
        /// Results are newest grant first, capped at limit rows.
        /// </summary>
        public async Task<IReadOnlyList<UserCapacityCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct)
        {
            const string sql = @"select
    g.id as Id,
    g.package_definition_id as PackageDefinitionId,
    p.name as PackageName,
    p.key as PackageKey,
    g.tenant_id as TenantId,
    t.name as TenantName,
    g.source as Source,
    g.initial_additional_user_slots as InitialAdditionalUserSlots,
    g.remaining_additional_user_slots as RemainingAdditionalUserSlots,
    g.granted_by_user_id as GrantedByUserId,
    gu.email as GrantedByUserEmail,
    g.external_reference as ExternalReference,
    g.granted_utc as GrantedUtc,
    g.expires_utc as ExpiresUtc
from user_capacity_credit_grants g
join user_capacity_package_definitions p on p.id = g.package_definition_id
left join tenant t on t.id = g.tenant_id
left join ""user"" gu on gu.id = g.granted_by_user_id
order by g.granted_utc desc
limit @Limit;";

            var rows = await _uow.Connection.QueryAsync<UserCapacityCreditGrantSummary>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        Limit = limit
                    },
                    _uow.Transaction,
                    cancellationToken: ct));

            return rows.AsList();
        }
    }
}
