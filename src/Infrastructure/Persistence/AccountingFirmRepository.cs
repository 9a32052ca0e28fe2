/*
 * Reads and writes accounting-firm tenancy data in PostgreSQL through Dapper: firm profiles, the
 * firms a user belongs to, client counts, sponsorships, per-client user limits and monthly
 * ingestion credits. Every command runs on the unit of work's shared connection and transaction,
 * so the advisory lock and FOR UPDATE row locks taken here last until that transaction commits or
 * rolls back. Callers therefore need an open transaction before calling the locking methods and
 * the grant method. The sponsorship queries share one filter, EffectiveSponsorshipSql, which is
 * spliced into their SQL text.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingFirmRepository : IAccountingFirmRepository
{
    // Effective sponsorships include scheduled ones whose move time has arrived
    // (effective membership, not the status flag).
    private const string EffectiveSponsorshipSql =
        "s.status = 'active' or (s.status = 'scheduled' and s.scheduled_for_utc <= now())";

    /// <summary>
    /// Owns the connection and transaction; this class never opens, commits or disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingFirmRepository(IUnitOfWork uow) => _uow = uow;

    public Task LockUserOnboardingAsync(string userId, CancellationToken ct)
    {
        // hashtextextended with seed 0 turns the prefixed key into a bigint lock id, so onboarding
        // calls for the same user queue behind each other until the holder's transaction ends.
        // Different users only contend on a hash collision.
        const string sql = "select pg_advisory_xact_lock(hashtextextended(@Key, 0));";
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, new { Key = "accounting-firm-onboarding:" + userId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<AccountingFirmProfile?> GetAsync(string tenantId, CancellationToken ct)
    {
        const string sql = """
select tenant_id TenantId, created_by_user_id CreatedByUserId, origin Origin, created_utc CreatedUtc
from accounting_firm_profiles where tenant_id = @TenantId;
""";
        // QuerySingleOrDefault yields null when no row matches and throws if more than one does.
        // The column aliases match ProfileRow's constructor parameters.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ProfileRow>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
        return ToProfile(row);
    }

    public async Task<AccountingFirmProfile?> GetCreatedByUserAsync(string userId, CancellationToken ct)
    {
        const string sql = """
select tenant_id TenantId, created_by_user_id CreatedByUserId, origin Origin, created_utc CreatedUtc
from accounting_firm_profiles where created_by_user_id = @UserId;
""";
        // Returns null when the user created no firm; several matching rows would make
        // QuerySingleOrDefault throw.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ProfileRow>(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
        return ToProfile(row);
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting it, so 10:00 read from the database
    /// becomes 10:00+00:00. The DateTimeOffset constructor would apply the machine's offset to a
    /// Local kind.
    /// </summary>
    private static AccountingFirmProfile? ToProfile(ProfileRow? row) => row is null ? null :
        new AccountingFirmProfile(row.TenantId, row.CreatedByUserId, row.Origin,
            new DateTimeOffset(DateTime.SpecifyKind(row.CreatedUtc, DateTimeKind.Utc)));

    public async Task<IReadOnlyList<AccountingFirmMembership>> ListForMemberAsync(string userId, CancellationToken ct)
    {
        // The inner join on accounting_firm_profiles limits results to tenants that are accounting
        // firms. Ordering by membership time, then tenant id, keeps the order stable when two
        // memberships share a timestamp.
        const string sql = """
select t.id TenantId, t.name Name, t.nif Nif, t.entity_type EntityTypeRaw, tu.role RoleRaw
from accounting_firm_profiles p
join tenant t on t.id = p.tenant_id
join tenant_users tu on tu.tenant_id = t.id
where tu.user_id = @UserId
order by tu.created_utc, t.id;
""";
        var rows = await _uow.Connection.QueryAsync<MembershipRow>(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
        var result = new List<AccountingFirmMembership>();
        foreach (var r in rows)
        {
            // A role string that does not parse drops that membership instead of failing the whole
            // list. TryParse also accepts numeric strings such as "1".
            if (!Enum.TryParse<TenantUserRole>(r.RoleRaw, ignoreCase: true, out var role))
                continue;
            result.Add(new AccountingFirmMembership(
                r.TenantId, r.Name, r.Nif, TenantEntityTypeMapper.FromDbValue(r.EntityTypeRaw), role));
        }
        return result;
    }

    public async Task CreateAsync(AccountingFirmProfile profile, CancellationToken ct)
    {
        const string sql = """
insert into accounting_firm_profiles (tenant_id, created_by_user_id, origin)
values (@TenantId, @CreatedByUserId, @Origin);
""";
        try
        {
            await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
                new { profile.TenantId, profile.CreatedByUserId, profile.Origin }, _uow.Transaction, cancellationToken: ct));
        }
        catch (Npgsql.PostgresException pg) when (pg.SqlState == "23505" &&
                                                  string.Equals(pg.ConstraintName, "ux_accounting_firm_profiles_created_by", StringComparison.Ordinal))
        {
            throw new AccountingOnboardingException(AccountingOnboardingErrorCode.AlreadyHasFirm,
                "The user already created an accounting firm.");
        }
    }

    public async Task<bool> LockFirmAsync(string tenantId, CancellationToken ct)
    {
        // The row lock blocks other FOR UPDATE readers and writers of this profile until the
        // transaction ends. It returns false, locking nothing, when the tenant has no profile.
        const string sql = "select tenant_id from accounting_firm_profiles where tenant_id = @TenantId for update;";
        var id = await _uow.Connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
        return id is not null;
    }

    public Task<int> CountActiveClientsAsync(string tenantId, CancellationToken ct)
    {
        // Suspended relationships still count, so suspending a client does not free its slot.
        const string sql = """
select count(*)::int from accounting_relationships where accounting_tenant_id = @TenantId and status in ('active', 'suspended');
""";
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public Task<string?> GetEffectiveSponsorFirmAsync(string clientTenantId, CancellationToken ct)
    {
        // A scheduled move reads as active once its time has arrived, even before the
        // stored status is flipped.
        // HAVING count(*) = 1 defends the "single active sponsor" invariant: a client must
        // never count >1 firm, else a move's transient duplicate would split its members
        // across two firms and mask an inconsistent sponsorship set.
        const string sql = $"""
select min(s.accounting_tenant_id)
from accounting_sponsorships s
join accounting_relationships r on r.id = s.accounting_relationship_id
    and r.status = 'active' and r.accounting_tenant_id = s.accounting_tenant_id
where s.client_tenant_id = @ClientTenantId and ({EffectiveSponsorshipSql})
having count(*) = 1;
""";
        // min() is used only to satisfy the aggregate. One effective sponsorship returns that
        // firm's id. With none or with two, HAVING drops the single aggregate row, so the result
        // is null.
        return _uow.Connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            sql, new { ClientTenantId = clientTenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public Task<int?> GetClientUserLimitAsync(string firmTenantId, string clientTenantId, CancellationToken ct)
    {
        const string sql = """
select a.max_client_users
from accounting_client_plan_assignments a
join accounting_relationships r on r.id = a.accounting_relationship_id
where a.ended_utc is null and r.status = 'active'
  and r.accounting_tenant_id = @FirmTenantId and r.client_tenant_id = @ClientTenantId;
""";
        // Null both when no open assignment exists and when max_client_users is null. Two open
        // assignments for the pair would make QuerySingleOrDefault throw.
        return _uow.Connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
            sql, new { FirmTenantId = firmTenantId, ClientTenantId = clientTenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public Task<int> CountSponsoredClientUsersAsync(string firmTenantId, CancellationToken ct)
    {
        // Only effective sponsorships (see EffectiveSponsorshipSql) under an active
        // relationship count. The client-level uniqueness subquery keeps a client
        // sponsored by BOTH this firm and another (a move window) from being charged
        // to both seats: its members count toward neither, since the client no longer has a
        // single active sponsor.
        const string sql = $"""
select count(*)::int
from tenant_users tu
where tu.tenant_id in (
    select s.client_tenant_id
    from accounting_sponsorships s
    join accounting_relationships r on r.id = s.accounting_relationship_id
        and r.status = 'active' and r.accounting_tenant_id = s.accounting_tenant_id
    where s.accounting_tenant_id = @FirmTenantId and ({EffectiveSponsorshipSql})
      and (select count(*) from accounting_sponsorships x
           where x.client_tenant_id = s.client_tenant_id
             and (x.status = 'active' or (x.status = 'scheduled' and x.scheduled_for_utc <= now()))) = 1);
""";
        // The uniqueness subquery repeats the effective filter inline against alias x and does not
        // join relationships, so any effective sponsorship of the client counts. For example,
        // effective sponsorships from this firm and one other give a count of 2, and that client's
        // members are excluded.
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql, new { FirmTenantId = firmTenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public Task<int> CountConsumedIngestionsAsync(string tenantId, string yearMonth, CancellationToken ct)
    {
        // coalesce returns 0 when the firm has no ingestion rows for the month. year_month is
        // matched as an exact string.
        const string sql = """
select coalesce(sum(quantity), 0)::int from accounting_processing_consumptions
where accounting_tenant_id = @TenantId and year_month = @YearMonth and kind = 'ingestion';
""";
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql, new { TenantId = tenantId, YearMonth = yearMonth }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<int> EnsureFreeMonthlyGrantAsync(string tenantId, string yearMonth, int targetCredits, CancellationToken ct)
    {
        // Compensating grant: the inserted amount is exactly the current SHORTFALL of
        // remaining credits against the (configurable) target — so an operator's grant
        // (which raises remaining) is not double-counted on the same firm/month. Conflict →
        // already granted this month.
        var args = new { TenantId = tenantId, YearMonth = yearMonth, Target = targetCredits };

        // Serialize the read-modify-write on the firm's pool row: ON CONFLICT DO NOTHING below
        // leaves no row to FOR UPDATE, so two concurrent ingestions could both compute a
        // shortfall and double the grant. Lock-then-upsert makes the shortfall read race-free.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            "insert into accounting_processing_pools (accounting_tenant_id) values (@TenantId) on conflict do nothing;",
            args, _uow.Transaction, cancellationToken: ct));
        // The CTE reads and locks the pool row, then inserts the shortfall. Target 100 with 30
        // remaining grants 70. With 120 remaining, greatest yields 0, but the row is still
        // inserted, so the month counts as granted. On a conflict RETURNING produces no row, and
        // the query yields null.
        var grantedSql = """
with pool as (
    select remaining_ingestion_credits as remaining
    from accounting_processing_pools where accounting_tenant_id = @TenantId for update
)
insert into accounting_free_monthly_grants (accounting_tenant_id, year_month, ingestion_credits)
select @TenantId, @YearMonth, greatest(0, @Target - pool.remaining) from pool
on conflict (accounting_tenant_id, year_month) do nothing
returning ingestion_credits;
""";
        var granted = await _uow.Connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
            grantedSql, args, _uow.Transaction, cancellationToken: ct));
        // The pattern is true for null (already granted this month) and for 0, and in both cases
        // the pool is left untouched.
        if (granted is not > 0)
            return 0;

        const string raisePoolSql = """
update accounting_processing_pools
set remaining_ingestion_credits = remaining_ingestion_credits + @Granted, updated_utc = now()
where accounting_tenant_id = @TenantId;
""";
        // Runs in the same transaction while the pool row lock from the CTE is still held, so no
        // concurrent grant can read the pre-raise balance.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            raisePoolSql, new { TenantId = tenantId, Granted = granted.Value }, _uow.Transaction, cancellationToken: ct));
        return granted.Value;
    }

    /// <summary>
    /// Positional parameter names must match the SQL column aliases for Dapper to bind them.
    /// </summary>
    private sealed record ProfileRow(string TenantId, string CreatedByUserId, string Origin, DateTime CreatedUtc);
    private sealed record MembershipRow(string TenantId, string Name, string Nif, string EntityTypeRaw, string RoleRaw);
}
