/*
 * Reads and writes a billing plan catalog in PostgreSQL through Dapper, sending every statement on
 * the unit of work's connection and transaction so that a caller's chain of calls commits or rolls
 * back together. Plans own numbered versions that move from draft to published to archived, plus a
 * list of eligible tenant ids. Read methods fetch several result sets in one round trip and map
 * private row classes into domain records. Writes check state inside SQL, through 'draft' status
 * filters and for update row locks, and mostly report success as exactly one affected row.
 * Publishing pins the plan's current subscribers to the outgoing version before archiving it.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

/// <summary>The plan catalog + its gates — every query rides the caller's
/// unit-of-work so a MERGE apply commits, or not, as one.</summary>
public sealed class PlanCatalogRepository(IUnitOfWork uow) : IPlanCatalogRepository
{
    /// <summary>
    /// Aliases map snake_case columns onto PlanRow property names so Dapper can bind by name; this
    /// constant and VersionColumns are interpolated into the const SQL strings below.
    /// </summary>
    private const string PlanColumns = """
        p.id Id, p.audience Audience, p.code Code, p.name Name, p.description Description, p.visibility Visibility,
        p.status Status, p.created_utc CreatedUtc, p.updated_utc UpdatedUtc
        """;

    /// <summary>
    /// limits is cast to text so it lands in the string LimitsJson, which ToVersion turns back into
    /// a dictionary through ParseLimits.
    /// </summary>
    private const string VersionColumns = """
        v.id Id, v.plan_id PlanId, v.version Version, v.status Status, v.price_amount PriceAmount, v.currency Currency,
        v.stripe_price_id StripePriceId, v.stripe_price_id_annual StripePriceIdAnnual, v.limits::text LimitsJson, v.notes Notes,
        v.created_utc CreatedUtc, v.published_utc PublishedUtc, v.archived_utc ArchivedUtc
        """;

    /// <summary>
    /// Sends three selects in one batch and reads them in order, then attaches each plan's versions
    /// and eligible tenants; plans come back ordered by lower-cased code.
    /// </summary>
    public async Task<IReadOnlyList<PlanWithVersions>> ListAsync(PlanAudience audience, CancellationToken ct)
    {
        const string sql = $"""
            select {PlanColumns} from public.plans p where p.audience = @Audience order by lower(p.code);
            select {VersionColumns} from public.plan_versions v join public.plans p on p.id = v.plan_id
            where p.audience = @Audience order by v.plan_id, v.version;
            select e.plan_id PlanId, e.tenant_id TenantId from public.plan_eligibility e join public.plans p
            on p.id = e.plan_id where p.audience = @Audience order by e.tenant_id;
            """;
        var args = new { Audience = PlanCatalogEnums.ToDb(audience) };
        using var grid = await uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
        var plans = (await grid.ReadAsync<PlanRow>()).ToList();
        // GroupBy keeps source order inside each group, so each plan's versions stay ascending by
        // version number as the SQL sorts them, and tenant ids stay ascending.
        var versions = (await grid.ReadAsync<VersionRow>()).GroupBy(v => v.PlanId)
            .ToDictionary(g => g.Key, g => g.Select(ToVersion).ToList());
        var eligible = (await grid.ReadAsync<EligibilityRow>()).GroupBy(e => e.PlanId)
            .ToDictionary(g => g.Key, g => g.Select(e => e.TenantId).ToList());
        // A plan with no version or eligibility rows has no dictionary key, so it gets empty lists
        // rather than being dropped.
        return plans.Select(p => new PlanWithVersions(ToPlan(p),
            versions.TryGetValue(p.Id, out var vs) ? vs : [],
            eligible.TryGetValue(p.Id, out var es) ? es : [])).ToList();
    }

    /// <summary>
    /// Loads one plan with its versions, ascending by version, and eligible tenant ids; returns
    /// null when the plan row is absent.
    /// </summary>
    public async Task<PlanWithVersions?> GetAsync(Guid planId, CancellationToken ct)
    {
        const string sql = $"""
            select {PlanColumns} from public.plans p where p.id = @PlanId;
            select {VersionColumns} from public.plan_versions v where v.plan_id = @PlanId order by v.version;
            select tenant_id from public.plan_eligibility where plan_id = @PlanId order by tenant_id;
            """;
        var args = new { PlanId = planId };
        using var grid = await uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
        // Null for zero rows; more than one row would throw, since ReadSingleOrDefault allows at
        // most one.
        var plan = await grid.ReadSingleOrDefaultAsync<PlanRow>();
        // Returning early leaves the version and eligibility result sets unread; the using
        // disposes the reader either way.
        if (plan is null) return null;
        var versions = (await grid.ReadAsync<VersionRow>()).Select(ToVersion).ToList();
        // The third select returns only tenant_id, so it is read straight into strings with no row
        // class.
        var eligible = (await grid.ReadAsync<string>()).ToList();
        return new PlanWithVersions(ToPlan(plan), versions, eligible);
    }

    /// <summary>
    /// Takes a row lock on the plan that lasts until the unit of work's transaction ends, so other
    /// transactions locking the same plan wait; false means no such plan exists.
    /// </summary>
    public async Task<bool> LockPlanAsync(Guid planId, CancellationToken ct)
    {
        const string sql = "select id from public.plans where id = @PlanId for update;";
        var locked = await uow.Connection.QuerySingleOrDefaultAsync<Guid?>(
            new CommandDefinition(sql, new { PlanId = planId }, uow.Transaction, cancellationToken: ct));
        return locked is not null;
    }

    public async Task<bool> CodeExistsAsync(PlanAudience audience, string code, CancellationToken ct)
    {
        // Codes are compared case-insensitively within one audience, so "Pro" and "pro" clash,
        // while the same code under another audience does not.
        const string sql = """
            select exists (select 1 from public.plans where audience = @Audience and lower(code) = lower(@Code));
            """;
        var args = new { Audience = PlanCatalogEnums.ToDb(audience), Code = code };
        return await uow.Connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Writes the plan row and then its first draft in the same transaction. firstDraft is inserted
    /// as given, so its PlanId must already equal plan.Id; its Status is ignored because
    /// InsertDraftAsync always writes 'draft'.
    /// </summary>
    public async Task CreatePlanAsync(PlanRecord plan, PlanVersionRecord firstDraft, string actorUserId,
        CancellationToken ct)
    {
        const string sql = """
            insert into public.plans (id, audience, code, name, description, visibility, status, created_by_user_id)
            values (@Id, @Audience, @Code, @Name, @Description, @Visibility, @Status, @Actor);
            """;
        var args = new
        {
            plan.Id,
            Audience = PlanCatalogEnums.ToDb(plan.Audience),
            plan.Code,
            plan.Name,
            plan.Description,
            Visibility = PlanCatalogEnums.ToDb(plan.Visibility),
            Status = PlanCatalogEnums.ToDb(plan.Status),
            Actor = actorUserId,
        };
        await uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
        await InsertDraftAsync(firstDraft, actorUserId, ct);
    }

    /// <summary>
    /// Overwrites name, description and visibility together, so a null description clears the
    /// stored one; code, audience and status stay unchanged. False when no plan has that id.
    /// </summary>
    public async Task<bool> UpdatePlanAsync(Guid planId, string name, string? description,
        PlanVisibility visibility, CancellationToken ct)
    {
        const string sql = """
            update public.plans set name = @Name, description = @Description, visibility = @Visibility,
                updated_utc = now() where id = @PlanId;
            """;
        var args = new { PlanId = planId, Name = name, Description = description,
            Visibility = PlanCatalogEnums.ToDb(visibility) };
        return await uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// Changes only the plan's status and timestamp; versions are untouched. False when the id
    /// matches no plan.
    /// </summary>
    public async Task<bool> SetPlanStatusAsync(Guid planId, PlanStatus status, CancellationToken ct)
    {
        const string sql = """
            update public.plans set status = @Status, updated_utc = now() where id = @PlanId;
            """;
        var args = new { PlanId = planId, Status = PlanCatalogEnums.ToDb(status) };
        return await uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// Null when no version has that id; otherwise mapped through ToVersion like the list reads.
    /// </summary>
    public async Task<PlanVersionRecord?> GetVersionAsync(Guid versionId, CancellationToken ct)
    {
        const string sql = $"""
            select {VersionColumns} from public.plan_versions v where v.id = @VersionId;
            """;
        var row = await uow.Connection.QuerySingleOrDefaultAsync<VersionRow>(
            new CommandDefinition(sql, new { VersionId = versionId }, uow.Transaction, cancellationToken: ct));
        return row is null ? null : ToVersion(row);
    }

    /// <summary>
    /// Returns null without writing when the plan already has a draft. Otherwise the new version
    /// number is one past the highest existing one, counting archived versions: with versions 1, 2
    /// and 3 it becomes 4, and with none, coalesce turns the null max into 0 so it becomes 1.
    /// </summary>
    public async Task<PlanVersionRecord?> TryCreateDraftAsync(Guid planId, PlanVersionRecord terms,
        string actorUserId, CancellationToken ct)
    {
        const string existsSql = """
            select exists (select 1 from public.plan_versions where plan_id = @PlanId and status = 'draft');
            """;
        var hasDraft = await uow.Connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(existsSql, new { PlanId = planId }, uow.Transaction, cancellationToken: ct));
        if (hasDraft) return null;
        const string maxSql = """
            select coalesce(max(version), 0) + 1 from public.plan_versions where plan_id = @PlanId;
            """;
        var version = await uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(maxSql, new { PlanId = planId }, uow.Transaction, cancellationToken: ct));
        // The returned record copies Id, prices, limits and notes from terms, but plan, number,
        // status and timestamps are forced so they match the row InsertDraftAsync writes.
        var draft = terms with { PlanId = planId, Version = version, Status = PlanVersionStatus.Draft,
            PublishedUtc = null, ArchivedUtc = null };
        await InsertDraftAsync(draft, actorUserId, ct);
        return draft;
    }

    /// <summary>
    /// Replaces all editable terms at once, so any null argument clears that column. Only a draft
    /// matches the where clause; a published, archived or unknown version returns false.
    /// </summary>
    public async Task<bool> TryUpdateDraftAsync(Guid versionId, decimal? priceAmount, string? currency,
        string? stripePriceId, string? stripePriceIdAnnual, IReadOnlyDictionary<string, int?> limits,
        string? notes, CancellationToken ct)
    {
        const string sql = """
            update public.plan_versions
            set price_amount = @PriceAmount, currency = @Currency, stripe_price_id = @StripePriceId, stripe_price_id_annual = @StripePriceIdAnnual,
                limits = @Limits::jsonb, notes = @Notes, updated_utc = now()
            where id = @VersionId and status = 'draft';
            """;
        var args = new
        {
            VersionId = versionId,
            PriceAmount = priceAmount,
            Currency = currency,
            StripePriceId = stripePriceId,
            StripePriceIdAnnual = stripePriceIdAnnual,
            Limits = JsonSerializer.Serialize(limits),
            Notes = notes,
        };
        return await uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// Only drafts can be deleted; a published or archived id deletes nothing and returns false.
    /// </summary>
    public async Task<bool> TryDeleteDraftAsync(Guid versionId, CancellationToken ct)
    {
        const string sql = "delete from public.plan_versions where id = @VersionId and status = 'draft';";
        return await uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { VersionId = versionId }, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// Publishes a draft and retires the plan's current published version in one transaction.
    /// Returns false without changes when the version is missing or not a draft.
    /// </summary>
    public async Task<bool> TryPublishAsync(Guid versionId, string actorUserId, CancellationToken ct)
    {
        // for update locks the draft so a concurrent publish or delete of the same version waits
        // for this transaction.
        const string findSql = "select plan_id, status from public.plan_versions where id = @VersionId for update;";
        var found = await uow.Connection.QuerySingleOrDefaultAsync<(Guid PlanId, string Status)?>(
            new CommandDefinition(findSql, new { VersionId = versionId }, uow.Transaction, cancellationToken: ct));
        if (found is not { Status: "draft" }) return false;

        // Locks the plan's published version, if any; more than one published row would make
        // QuerySingleOrDefault throw.
        const string previousSql = """
            select id from public.plan_versions where plan_id = @PlanId and status = 'published' for update;
            """;
        var previous = await uow.Connection.QuerySingleOrDefaultAsync<Guid?>(
            new CommandDefinition(previousSql, new { PlanId = found.Value.PlanId }, uow.Transaction, cancellationToken: ct));
        if (previous is not null)
        {
            // Pins every subscription whose plan_key matches the plan code, ignoring case, to the
            // outgoing version so it keeps those terms. A conflicting pin is overwritten only when
            // it points at another plan's version: a tenant pinned to v1 while v2 is replaced
            // stays on v1, and an unpinned tenant lands on v2.
            const string repinSql = """
                insert into public.accounting_subscription_plan_pins (accounting_tenant_id, plan_version_id, pinned_by_user_id)
                select s.accounting_tenant_id, @Previous, @Actor
                from public.accounting_subscriptions s
                join public.plans p on p.id = @PlanId and lower(p.code) = lower(s.plan_key)
                where s.plan_key is not null
                on conflict (accounting_tenant_id) do update
                    set plan_version_id = excluded.plan_version_id, pinned_by_user_id = excluded.pinned_by_user_id, pinned_utc = now()
                    where (select v.plan_id from public.plan_versions v where v.id = public.accounting_subscription_plan_pins.plan_version_id) <> @PlanId;
                """;
            await uow.Connection.ExecuteAsync(new CommandDefinition(repinSql,
                new { Previous = previous.Value, PlanId = found.Value.PlanId, Actor = actorUserId },
                uow.Transaction, cancellationToken: ct));
            // Archiving runs after the repin, which needs only the previous id, not its status.
            const string archiveSql = """
                update public.plan_versions set status = 'archived', archived_utc = now(), updated_utc = now()
                where id = @Previous;
                """;
            await uow.Connection.ExecuteAsync(new CommandDefinition(archiveSql, new { Previous = previous.Value },
                uow.Transaction, cancellationToken: ct));
        }
        // The status filter makes the update match nothing, so the call returns false, if the row
        // is no longer a draft.
        const string publishSql = """
            update public.plan_versions
            set status = 'published', published_utc = now(), published_by_user_id = @Actor, updated_utc = now()
            where id = @VersionId and status = 'draft';
            """;
        return await uow.Connection.ExecuteAsync(new CommandDefinition(publishSql,
            new { VersionId = versionId, Actor = actorUserId }, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// Searches versions of every other plan, in any status and audience, and matches the id
    /// against both price columns.
    /// </summary>
    public async Task<bool> StripePriceUsedByOtherPlanAsync(string stripePriceId, Guid planId, CancellationToken ct)
    {
        const string sql = """
            select exists (select 1 from public.plan_versions where plan_id <> @PlanId
                and (stripe_price_id = @PriceId or stripe_price_id_annual = @PriceId));
            """;
        return await uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { PlanId = planId, PriceId = stripePriceId }, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// A repeat of an existing plan and tenant pair is skipped by on conflict, so calling twice is
    /// harmless and gives no signal either way.
    /// </summary>
    public Task AddEligibilityAsync(Guid planId, string tenantId, string actorUserId, CancellationToken ct)
    {
        const string sql = """
            insert into public.plan_eligibility (plan_id, tenant_id, created_by_user_id) values (@PlanId, @TenantId, @Actor)
            on conflict (plan_id, tenant_id) do nothing;
            """;
        return uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { PlanId = planId, TenantId = tenantId, Actor = actorUserId },
            uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// False when the pair was not present.
    /// </summary>
    public async Task<bool> RemoveEligibilityAsync(Guid planId, string tenantId, CancellationToken ct)
    {
        const string sql = "delete from public.plan_eligibility where plan_id = @PlanId and tenant_id = @TenantId;";
        return await uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { PlanId = planId, TenantId = tenantId }, uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// The left join keeps versions that have no pins, and count over the pin column skips the null
    /// join rows, so those versions map to 0 instead of being missing.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> CountPinsAsync(Guid planId, CancellationToken ct)
    {
        const string sql = """
            select v.id, count(pin.accounting_tenant_id)::int
            from public.plan_versions v
            left join public.accounting_subscription_plan_pins pin on pin.plan_version_id = v.id
            where v.plan_id = @PlanId group by v.id;
            """;
        var rows = await uow.Connection.QueryAsync<(Guid VersionId, int Count)>(
            new CommandDefinition(sql, new { PlanId = planId }, uow.Transaction, cancellationToken: ct));
        return rows.ToDictionary(r => r.VersionId, r => r.Count);
    }

    /// <summary>
    /// Counts subscriptions matched to the plan by code, ignoring case, that have no pin on any
    /// version of this plan; a tenant pinned to another plan's version still counts here.
    /// </summary>
    public Task<int> CountUnpinnedSubscribersAsync(Guid planId, CancellationToken ct)
    {
        const string sql = """
            select count(*)::int
            from public.accounting_subscriptions s
            join public.plans p on p.id = @PlanId and lower(p.code) = lower(s.plan_key)
            where s.plan_key is not null
              and not exists (select 1 from public.accounting_subscription_plan_pins x
                              join public.plan_versions v on v.id = x.plan_version_id
                              where x.accounting_tenant_id = s.accounting_tenant_id and v.plan_id = @PlanId);
            """;
        return uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { PlanId = planId }, uow.Transaction, cancellationToken: ct));
    }

    public Task<int> CountDirectSubscribersAsync(string planCode, CancellationToken ct)
    {
        // Reads tenant_billing, a different table from accounting_subscriptions, matching plan_key
        // to the code without regard to case.
        const string sql = "select count(*)::int from public.tenant_billing where lower(plan_key) = lower(@Code);";
        return uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { Code = planCode }, uow.Transaction, cancellationToken: ct));
    }

    public Task<int> CountFreeFirmsAsync(CancellationToken ct)
    {
        // Exact paying-firm rule: a firm is free iff it has NO manual assignment AND NO
        // Stripe subscription in a live status.
        const string sql = """
            select count(*)::int
            from public.accounting_firm_profiles f
            where not exists (select 1 from public.plan_manual_assignments a where a.tenant_id = f.tenant_id)
              and not exists (select 1 from public.accounting_subscriptions s
                              where s.accounting_tenant_id = f.tenant_id and s.stripe_subscription_id is not null
                                and s.status = any(@Live));
            """;
        // Dapper sends the array as one parameter that = any(@Live) tests against, so a
        // subscription in any status outside these four never makes its firm count as paying.
        var args = new { Live = new[] { "trialing", "active", "past_due", "unpaid" } };
        return uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Null when the tenant has no pin row.
    /// </summary>
    public Task<Guid?> GetPinAsync(string accountingTenantId, CancellationToken ct)
    {
        const string sql = """
            select plan_version_id from public.accounting_subscription_plan_pins where accounting_tenant_id = @TenantId;
            """;
        return uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(sql,
            new { TenantId = accountingTenantId }, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Upsert keyed on tenant. The update runs only when the version changes, so pinning the same
    /// version again keeps the original actor and pinned_utc.
    /// </summary>
    public Task SetPinAsync(string accountingTenantId, Guid versionId, string actorUserId, CancellationToken ct)
    {
        const string sql = """
            insert into public.accounting_subscription_plan_pins (accounting_tenant_id, plan_version_id, pinned_by_user_id)
            values (@TenantId, @VersionId, @Actor)
            on conflict (accounting_tenant_id) do update
                set plan_version_id = excluded.plan_version_id, pinned_by_user_id = excluded.pinned_by_user_id, pinned_utc = now()
                where public.accounting_subscription_plan_pins.plan_version_id <> excluded.plan_version_id;
            """;
        return uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { TenantId = accountingTenantId, VersionId = versionId, Actor = actorUserId },
            uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Moves every pin on one version to another in a single update and returns how many moved; the
    /// SQL does not check that both versions belong to the same plan.
    /// </summary>
    public Task<int> MigratePinsAsync(Guid fromVersionId, Guid toVersionId, string actorUserId, CancellationToken ct)
    {
        const string sql = """
            update public.accounting_subscription_plan_pins
            set plan_version_id = @To, pinned_by_user_id = @Actor, pinned_utc = now()
            where plan_version_id = @From;
            """;
        return uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { From = fromVersionId, To = toVersionId, Actor = actorUserId }, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Always writes status 'draft' whatever v.Status holds, and does not write v's created,
    /// published or archived timestamps.
    /// </summary>
    private Task InsertDraftAsync(PlanVersionRecord v, string actorUserId, CancellationToken ct)
    {
        const string sql = """
            insert into public.plan_versions (id, plan_id, version, status, price_amount, currency, stripe_price_id, stripe_price_id_annual, limits, notes, created_by_user_id)
            values (@Id, @PlanId, @Version, 'draft', @PriceAmount, @Currency, @StripePriceId, @StripePriceIdAnnual, @Limits::jsonb, @Notes, @Actor);
            """;
        var args = new
        {
            v.Id,
            v.PlanId,
            v.Version,
            v.PriceAmount,
            v.Currency,
            v.StripePriceId,
            v.StripePriceIdAnnual,
            Limits = JsonSerializer.Serialize(v.Limits),
            v.Notes,
            Actor = actorUserId,
        };
        return uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, args, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Parses status-like columns back into enums and marks the timestamps as UTC.
    /// </summary>
    private static PlanRecord ToPlan(PlanRow r) => new(r.Id, PlanCatalogEnums.ParseAudience(r.Audience), r.Code,
        r.Name, r.Description, PlanCatalogEnums.ParseVisibility(r.Visibility), PlanCatalogEnums.ParseStatus(r.Status),
        Utc(r.CreatedUtc), Utc(r.UpdatedUtc));

    private static PlanVersionRecord ToVersion(VersionRow r) => new(r.Id, r.PlanId, r.Version,
        PlanCatalogEnums.ParseVersionStatus(r.Status), r.PriceAmount, r.Currency, r.StripePriceId,
        r.StripePriceIdAnnual, ParseLimits(r.LimitsJson), r.Notes, Utc(r.CreatedUtc),
        r.PublishedUtc is { } p ? Utc(p) : null, r.ArchivedUtc is { } a ? Utc(a) : null);

    /// <summary>
    /// Allows null limit values; a stored JSON null deserializes to null and becomes an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, int?> ParseLimits(string json)
        => JsonSerializer.Deserialize<Dictionary<string, int?>>(json) ?? [];

    /// <summary>
    /// SpecifyKind relabels the value without shifting it, so 10:00 read from the database becomes
    /// 10:00 at offset zero.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Flat shape matching the PlanColumns aliases, read by Dapper before ToPlan converts it.
    /// </summary>
    private sealed class PlanRow
    {
        public Guid Id { get; init; }
        public string Audience { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? Description { get; init; }
        public string Visibility { get; init; } = "public";
        public string Status { get; init; } = "active";
        public DateTime CreatedUtc { get; init; }
        public DateTime UpdatedUtc { get; init; }
    }

    /// <summary>
    /// Flat shape matching VersionColumns, with limits still as JSON text until ToVersion parses
    /// it.
    /// </summary>
    private sealed class VersionRow
    {
        public Guid Id { get; init; }
        public Guid PlanId { get; init; }
        public int Version { get; init; }
        public string Status { get; init; } = "draft";
        public decimal? PriceAmount { get; init; }
        public string Currency { get; init; } = "EUR";
        public string? StripePriceId { get; init; }
        public string? StripePriceIdAnnual { get; init; }
        public string LimitsJson { get; init; } = "{}";
        public string? Notes { get; init; }
        public DateTime CreatedUtc { get; init; }
        public DateTime? PublishedUtc { get; init; }
        public DateTime? ArchivedUtc { get; init; }
    }

    /// <summary>
    /// Pairs a plan id with one eligible tenant, used only by ListAsync's third result set.
    /// </summary>
    private sealed class EligibilityRow
    {
        public Guid PlanId { get; init; }
        public string TenantId { get; init; } = string.Empty;
    }
}
