/*
 * Reads and writes processing packages, credit grants and credit consumption records with Dapper
 * SQL against tables whose snake_case columns are aliased to the domain property names. Every
 * command runs on the unit of work's connection and passes its current transaction, so a caller
 * can group several of these calls into one atomic change. The usual credit path is
 * ListActiveGrantsAsync to pick grants in spending order, TryConsumeAsync to decrement one grant,
 * then InsertConsumptionAsync to record the spend. Enum values are written as their ToString()
 * names, and several queries compare them against fixed lowercase text.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Implements both the credit-spending contract and the package administration contract, so the two
/// interfaces share one set of SQL and one unit of work.
/// </summary>
public sealed class ProcessingCreditsRepository : IProcessingCreditsRepository, IProcessingPackageAdminRepository
{
    /// <summary>
    /// Supplies both the connection and the ambient transaction for every query here; this class
    /// never opens, commits or disposes either of them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public ProcessingCreditsRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Returns only packages whose is_active flag is true, by delegating to ListPackagesAsync.
    /// </summary>
    public async Task<IReadOnlyList<ProcessingPackageDefinition>> ListActivePackagesAsync(CancellationToken ct)
    {
        return await ListPackagesAsync(includeInactive: false, ct);
    }

    public async Task<IReadOnlyList<ProcessingPackageDefinition>> ListPackagesAsync(bool includeInactive, CancellationToken ct)
    {
        // The two statements differ only in the is_active filter. Both sort newest first by
        // creation time, so the first row is the most recently created package.
        var sql = includeInactive
            ? """
              select id as Id,
                     key as Key,
                     name as Name,
                     type as Type,
                     price_eur as PriceEur,
                     stripe_price_id as StripePriceId,
                     ingestion_credits as IngestionCredits,
                     reprocess_credits as ReprocessCredits,
                     validity_days as ValidityDays,
                     is_active as IsActive,
                     notes as Notes,
                     created_utc as CreatedUtc,
                     updated_utc as UpdatedUtc
              from processing_package_definitions
              order by created_utc desc;
              """
            : """
              select id as Id,
                     key as Key,
                     name as Name,
                     type as Type,
                     price_eur as PriceEur,
                     stripe_price_id as StripePriceId,
                     ingestion_credits as IngestionCredits,
                     reprocess_credits as ReprocessCredits,
                     validity_days as ValidityDays,
                     is_active as IsActive,
                     notes as Notes,
                     created_utc as CreatedUtc,
                     updated_utc as UpdatedUtc
              from processing_package_definitions
              where is_active = true
              order by created_utc desc;
              """;

        var rows = await _uow.Connection.QueryAsync<ProcessingPackageDefinition>(
            new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>
    /// Returns active packages whose type column holds exactly 'paid_public', ordered cheapest
    /// first. Packages with the same price are ordered newest first.
    /// </summary>
    public async Task<IReadOnlyList<ProcessingPackageDefinition>> ListPaidPublicPackagesAsync(CancellationToken ct)
    {
        // The 'paid_public' literal only matches rows whose Type enum name was written by
        // CreatePackageAsync or UpdatePackageAsync in that exact spelling.
        const string sql = """
            select id as Id,
                   key as Key,
                   name as Name,
                   type as Type,
                   price_eur as PriceEur,
                   stripe_price_id as StripePriceId,
                   ingestion_credits as IngestionCredits,
                   reprocess_credits as ReprocessCredits,
                   validity_days as ValidityDays,
                   is_active as IsActive,
                   notes as Notes,
                   created_utc as CreatedUtc,
                   updated_utc as UpdatedUtc
            from processing_package_definitions
            where is_active = true
              and type = 'paid_public'
            order by price_eur asc, created_utc desc;
            """;

        var rows = await _uow.Connection.QueryAsync<ProcessingPackageDefinition>(
            new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>
    /// Gives null when no package has this id; the limit keeps the single-row read from ever seeing
    /// more than one row.
    /// </summary>
    public Task<ProcessingPackageDefinition?> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct)
    {
        const string sql = """
            select id as Id,
                   key as Key,
                   name as Name,
                   type as Type,
                   price_eur as PriceEur,
                   stripe_price_id as StripePriceId,
                   ingestion_credits as IngestionCredits,
                   reprocess_credits as ReprocessCredits,
                   validity_days as ValidityDays,
                   is_active as IsActive,
                   notes as Notes,
                   created_utc as CreatedUtc,
                   updated_utc as UpdatedUtc
            from processing_package_definitions
            where id = @Id
            limit 1;
            """;

        return _uow.Connection.QuerySingleOrDefaultAsync<ProcessingPackageDefinition>(
            new CommandDefinition(sql, new { Id = packageDefinitionId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Alias of CreatePackageAsync, kept so both interface shapes share one insert path.
    /// </summary>
    public async Task<Guid> InsertPackageAsync(ProcessingPackageDefinition package, CancellationToken ct)
    {
        return await CreatePackageAsync(package, ct);
    }

    /// <summary>
    /// Inserts a package and returns the id that was actually stored, so callers that passed
    /// Guid.Empty learn the generated value.
    /// </summary>
    public async Task<Guid> CreatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct)
    {
        // An empty Guid means the caller left the id unset, so a fresh one is generated; any other
        // value is inserted as given.
        var id = package.Id == Guid.Empty ? Guid.NewGuid() : package.Id;
        // One clock reading is taken, so defaulted created and updated times come out identical
        // for a new row.
        var now = DateTimeOffset.UtcNow;

        const string sql = """
                           insert into processing_package_definitions
                           (
                               id, key, name, type, price_eur, stripe_price_id,
                               ingestion_credits, reprocess_credits, validity_days,
                               is_active, notes, created_utc, updated_utc
                           )
                           values
                           (
                               @Id, @Key, @Name, @Type, @PriceEur, @StripePriceId,
                               @IngestionCredits, @ReprocessCredits, @ValidityDays,
                               @IsActive, @Notes, @CreatedUtc, @UpdatedUtc
                           );
                           """;

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    package.Key,
                    package.Name,
                    Type = package.Type.ToString(),
                    package.PriceEur,
                    package.StripePriceId,
                    package.IngestionCredits,
                    package.ReprocessCredits,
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

    /// <summary>
    /// Overwrites every editable column of the row matching package.Id. It returns false when no
    /// row has that id, so a missing package is reported rather than created.
    /// </summary>
    public async Task<bool> UpdatePackageAsync(ProcessingPackageDefinition package, CancellationToken ct)
    {
        const string sql = """
                           update processing_package_definitions
                           set key = @Key,
                               name = @Name,
                               type = @Type,
                               price_eur = @PriceEur,
                               stripe_price_id = @StripePriceId,
                               ingestion_credits = @IngestionCredits,
                               reprocess_credits = @ReprocessCredits,
                               validity_days = @ValidityDays,
                               is_active = @IsActive,
                               notes = @Notes,
                               updated_utc = now()
                           where id = @Id;
                           """;

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    package.Id,
                    package.Key,
                    package.Name,
                    Type = package.Type.ToString(),
                    package.PriceEur,
                    package.StripePriceId,
                    package.IngestionCredits,
                    package.ReprocessCredits,
                    package.ValidityDays,
                    package.IsActive,
                    package.Notes
                },
                _uow.Transaction,
                cancellationToken: ct));

        return rows > 0;
    }

    /// <summary>
    /// Inserts a credit grant and returns its stored id. An empty Guid id is replaced with a new
    /// one, as for packages.
    /// </summary>
    public async Task<Guid> InsertGrantAsync(ProcessingCreditGrant grant, CancellationToken ct)
    {
        var id = grant.Id == Guid.Empty ? Guid.NewGuid() : grant.Id;
        // UpdatedUtc is always set to this reading, whatever the grant object carries. GrantedUtc
        // falls back to it only when left at its default value.
        var now = DateTimeOffset.UtcNow;

        const string sql = """
                           insert into processing_credit_grants
                           (
                               id, package_definition_id, tenant_id, user_id,
                               target_type, source,
                               initial_ingestion_credits, initial_reprocess_credits,
                               remaining_ingestion_credits, remaining_reprocess_credits,
                               granted_by_user_id, external_reference, granted_utc, expires_utc, updated_utc
                           )
                           values
                           (
                               @Id, @PackageDefinitionId, @TenantId, @UserId,
                               @TargetType, @Source,
                               @InitialIngestionCredits, @InitialReprocessCredits,
                               @RemainingIngestionCredits, @RemainingReprocessCredits,
                               @GrantedByUserId, @ExternalReference, @GrantedUtc, @ExpiresUtc, @UpdatedUtc
                           );
                           """;

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    grant.PackageDefinitionId,
                    grant.TenantId,
                    grant.UserId,
                    TargetType = grant.TargetType.ToString(),
                    Source = grant.Source.ToString(),
                    grant.InitialIngestionCredits,
                    grant.InitialReprocessCredits,
                    grant.RemainingIngestionCredits,
                    grant.RemainingReprocessCredits,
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

    /// <summary>
    /// Lists the grants a tenant or user can still spend at asOfUtc, already in the order they
    /// should be drawn down.
    /// </summary>
    public async Task<IReadOnlyList<ProcessingCreditGrant>> ListActiveGrantsAsync(string tenantId, string? userId, DateTimeOffset asOfUtc, CancellationToken ct)
    {
        // A user grant is included only when userId is given and matches. A tenant grant is
        // included only when its user_id is null. For example, with userId null the first branch
        // is false, so only tenant-wide grants come back. Grants with both balances at zero are
        // dropped.
        const string sql = """
                           select id as Id,
                                  package_definition_id as PackageDefinitionId,
                                  tenant_id as TenantId,
                                  user_id as UserId,
                                  target_type as TargetType,
                                  source as Source,
                                  initial_ingestion_credits as InitialIngestionCredits,
                                  initial_reprocess_credits as InitialReprocessCredits,
                                  remaining_ingestion_credits as RemainingIngestionCredits,
                                  remaining_reprocess_credits as RemainingReprocessCredits,
                                  granted_by_user_id as GrantedByUserId,
                                  external_reference as ExternalReference,
                                  granted_utc as GrantedUtc,
                                  expires_utc as ExpiresUtc
                           from processing_credit_grants
                           where tenant_id = @TenantId
                             and expires_utc > @AsOfUtc
                             and (
                                    (@UserId is not null and target_type = 'user' and user_id = @UserId)
                                    or
                                    (target_type = 'tenant' and user_id is null)
                                 )
                             and (remaining_ingestion_credits > 0 or remaining_reprocess_credits > 0)
                           order by
                               case when target_type = 'user' then 0 else 1 end,
                               expires_utc asc,
                               granted_utc asc;
                           """;

        var rows = await _uow.Connection.QueryAsync<ProcessingCreditGrant>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, UserId = userId, AsOfUtc = asOfUtc },
                _uow.Transaction,
                cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>
    /// Atomically deducts quantity credits of one kind from one grant. It returns true when the
    /// deduction happened and false when the grant is missing, expired at consumedUtc or holds too
    /// few credits.
    /// </summary>
    public async Task<bool> TryConsumeAsync(Guid grantId, ProcessingCreditKind kind, int quantity, DateTimeOffset consumedUtc, CancellationToken ct)
    {
        // Zero or negative quantities succeed without touching the database, so a caller never
        // subtracts a negative amount and raises a balance.
        if (quantity <= 0)
            return true;

        // Each branch is one update whose where clause checks expiry and balance, so the check and
        // the decrement happen in a single statement. With 5 remaining and quantity 3 the balance
        // becomes 2 and one row is updated. With quantity 6 no row matches and the balbalance
        // stays 5.
        string sql = kind switch
        {
            ProcessingCreditKind.ingestion => """
                                              update processing_credit_grants
                                              set remaining_ingestion_credits = remaining_ingestion_credits - @Quantity,
                                                  updated_utc = @ConsumedUtc
                                              where id = @GrantId
                                                and expires_utc > @ConsumedUtc
                                                and remaining_ingestion_credits >= @Quantity;
                                              """,
            ProcessingCreditKind.reprocess => """
                                              update processing_credit_grants
                                              set remaining_reprocess_credits = remaining_reprocess_credits - @Quantity,
                                                  updated_utc = @ConsumedUtc
                                              where id = @GrantId
                                                and expires_utc > @ConsumedUtc
                                                and remaining_reprocess_credits >= @Quantity;
                                              """,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown processing credit kind.")
        };

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { GrantId = grantId, Quantity = quantity, ConsumedUtc = consumedUtc },
                _uow.Transaction,
                cancellationToken: ct));

        // Only the affected-row count tells success from refusal. No consumption record is written
        // here; that comes from InsertConsumptionAsync.
        return rows > 0;
    }

    /// <summary>
    /// Appends one consumption record and returns the pending Dapper call directly without awaiting
    /// it. The record's Id is inserted as given; unlike grants and packages, an empty Guid is not
    /// replaced.
    /// </summary>
    public Task InsertConsumptionAsync(ProcessingCreditConsumption consumption, CancellationToken ct)
    {
        const string sql = """
                           insert into processing_credit_consumptions
                           (
                               id, grant_id, tenant_id, user_id,
                               kind, quantity, reason, reference_id, consumed_utc
                           )
                           values
                           (
                               @Id, @GrantId, @TenantId, @UserId,
                               @Kind, @Quantity, @Reason, @ReferenceId, @ConsumedUtc
                           );
                           """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    consumption.Id,
                    consumption.GrantId,
                    consumption.TenantId,
                    consumption.UserId,
                    Kind = consumption.Kind.ToString(),
                    consumption.Quantity,
                    consumption.Reason,
                    consumption.ReferenceId,
                    consumption.ConsumedUtc
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Returns the most recent grants, newest first, with names and emails joined in for display;
    /// limit caps the row count and is passed to SQL unchanged.
    /// </summary>
    public async Task<IReadOnlyList<ProcessingCreditGrantSummary>> ListRecentGrantsAsync(int limit, CancellationToken ct)
    {
        const string sql = """
                           select
                               g.id as Id,
                               g.package_definition_id as PackageDefinitionId,
                               p.name as PackageName,
                               p.key as PackageKey,
                               g.tenant_id as TenantId,
                               t.name as TenantName,
                               g.user_id as UserId,
                               u.email as UserEmail,
                               g.target_type as TargetType,
                               g.source as Source,
                               g.initial_ingestion_credits as InitialIngestionCredits,
                               g.initial_reprocess_credits as InitialReprocessCredits,
                               g.remaining_ingestion_credits as RemainingIngestionCredits,
                               g.remaining_reprocess_credits as RemainingReprocessCredits,
                               g.granted_by_user_id as GrantedByUserId,
                               gu.email as GrantedByUserEmail,
                               g.external_reference as ExternalReference,
                               g.granted_utc as GrantedUtc,
                               g.expires_utc as ExpiresUtc
                           from processing_credit_grants g
                           join processing_package_definitions p on p.id = g.package_definition_id
                           left join tenant t on t.id = g.tenant_id
                           left join "user" u on u.id = g.user_id
                           left join "user" gu on gu.id = g.granted_by_user_id
                           order by g.granted_utc desc
                           limit @Limit;
                           """;

        var rows = await _uow.Connection.QueryAsync<ProcessingCreditGrantSummary>(
            new CommandDefinition(sql, new { Limit = limit }, _uow.Transaction, cancellationToken: ct));

        return rows.AsList();
    }
}
