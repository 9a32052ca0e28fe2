/*
 * Persists tenant closure acts in PostgreSQL through Dapper, running every command on the injected
 * unit of work's connection and transaction. Opening a closure requires the tenant's closure_state
 * to be "active" and moves it to "closing". While open, a closure gathers write-once step entries
 * in a jsonb map. It ends either by reactivation up to reactivate_until_utc, which returns the
 * tenant to "active", or by finalization after that deadline, which sets it to "closed". The list
 * queries find closures near or past their deadline, and Map turns each raw row into the domain
 * record.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using System.Text.Json;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantClosureRepository(IUnitOfWork uow) : ITenantClosureRepository
{
    /// <summary>
    /// Column aliases match Row property names so Dapper binds by name, and steps is cast to text
    /// so it arrives as a string for JSON deserialization. Callers append a where clause that
    /// begins with a space.
    /// </summary>
    private const string Select = """
        select id Id, tenant_id TenantId, requested_by_user_id RequestedByUserId, reason Reason, status Status, requested_utc RequestedUtc,
               reactivate_until_utc ReactivateUntilUtc, reactivated_utc ReactivatedUtc, reactivated_by_user_id ReactivatedByUserId,
               finalized_utc FinalizedUtc, steps::text StepsJson
        from tenant_closures
        """;

    public async Task<TenantClosureState> GetStateAsync(string tenantId, CancellationToken ct)
    {
        var state = await uow.Connection.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition("select closure_state from tenant where id = @TenantId;", new { TenantId = tenantId }, uow.Transaction, cancellationToken: ct));
        // Any other value reads as Active, including the null returned when no tenant row exists.
        return state switch
        {
            "closing" => TenantClosureState.Closing,
            "closed" => TenantClosureState.Closed,
            _ => TenantClosureState.Active
        };
    }

    public async Task<TenantClosure?> GetOpenAsync(string tenantId, CancellationToken ct)
    {
        // QuerySingleOrDefault throws if more than one open closure row matches the tenant.
        var row = await uow.Connection.QuerySingleOrDefaultAsync<Row?>(
            new CommandDefinition(Select + " where tenant_id = @TenantId and status = 'open';", new { TenantId = tenantId }, uow.Transaction, cancellationToken: ct));
        return row is null ? null : Map(row);
    }

    public async Task<TenantClosure?> TryOpenAsync(
        string tenantId, string requestedByUserId, string? reason, DateTimeOffset nowUtc, DateTimeOffset reactivateUntilUtc, CancellationToken ct)
    {
        // same transaction: lock the tenant row, require Active, open the act
        var state = await uow.Connection.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition("select closure_state from tenant where id = @TenantId for update;", new { TenantId = tenantId }, uow.Transaction, cancellationToken: ct));
        // A missing tenant (null state) or one already closing or closed gets null. The for update
        // lock is held until the unit of work's transaction ends, so a concurrent open for the
        // same tenant waits and then sees "closing".
        if (state != "active")
        {
            return null;
        }

        var id = Guid.NewGuid();
        // The insert and the tenant update are one command in the same transaction, so the closure
        // row and the "closing" state commit or roll back together. Steps start as an empty jsonb
        // object.
        await uow.Connection.ExecuteAsync(
            new CommandDefinition(
                """
                insert into tenant_closures (id, tenant_id, requested_by_user_id, reason, status, requested_utc, reactivate_until_utc, steps)
                values (@Id, @TenantId, @UserId, @Reason, 'open', @NowUtc, @Until, '{}'::jsonb);
                update tenant set closure_state = 'closing', updated_utc = now() where id = @TenantId;
                """,
                new { Id = id, TenantId = tenantId, UserId = requestedByUserId, Reason = reason, NowUtc = nowUtc, Until = reactivateUntilUtc },
                uow.Transaction, cancellationToken: ct));

        // Reads back inside the same transaction, so the just-inserted row is visible before
        // commit.
        return await GetOpenAsync(tenantId, ct);
    }

    public async Task<bool> TrySetStepAsync(Guid closureId, string key, string jsonValue, CancellationToken ct)
    {
        // jsonValue is cast to jsonb, so it must be JSON text; a string step needs quotes, e.g.
        // "\"done\"". array[@Key] is a one-element path, so the key sets a top-level entry only.
        var rows = await uow.Connection.ExecuteAsync(
            new CommandDefinition(
                """
                update tenant_closures set steps = jsonb_set(steps, array[@Key], @Value::jsonb), updated_utc = now() where id = @Id and status = 'open' and not (steps ? @Key);
                """,
                new { Id = closureId, Key = key, Value = jsonValue }, uow.Transaction, cancellationToken: ct));
        // False when the closure is missing, no longer open, or already holds this key.
        return rows == 1; // idempotent: a step written once is never overwritten
    }

    public async Task<bool> TryReactivateAsync(Guid closureId, string tenantId, string reactivatedByUserId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // CTE c reactivates only while reactivate_until_utc >= now, and t touches the tenant only
        // if c updated a row. The result is true only when both changed. With a deadline of 10:00,
        // a call at 10:00 succeeds and one at 10:01 returns false.
        return await uow.Connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                with c as (
                    update tenant_closures
                    set status = 'reactivated', reactivated_utc = @NowUtc, reactivated_by_user_id = @UserId, updated_utc = now()
                    where id = @Id and tenant_id = @TenantId and status = 'open' and reactivate_until_utc >= @NowUtc
                    returning 1
                ), t as (
                    update tenant set closure_state = 'active', updated_utc = now()
                    where id = @TenantId and closure_state = 'closing' and exists (select 1 from c)
                    returning 1
                )
                select exists (select 1 from t);
                """,
                new { Id = closureId, TenantId = tenantId, UserId = reactivatedByUserId, NowUtc = nowUtc }, uow.Transaction, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<TenantClosure>> ListOpenEndingWithinAsync(DateTimeOffset nowUtc, TimeSpan window, int limit, CancellationToken ct)
    {
        // Both bounds are inclusive, results come soonest deadline first, and at most limit rows
        // are returned. With now 09:00 and a 2h window, deadlines from 09:00 through 11:00 match.
        var rows = await uow.Connection.QueryAsync<Row>(
            new CommandDefinition(Select + " where status = 'open' and reactivate_until_utc >= @NowUtc and reactivate_until_utc <= @Until order by reactivate_until_utc limit @Limit;",
                new { NowUtc = nowUtc, Until = nowUtc + window, Limit = limit }, uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<TenantClosure>> ListExpiredOpenAsync(DateTimeOffset nowUtc, int limit, CancellationToken ct)
    {
        // Strictly before now, the mirror of the >= used for reactivation. A deadline equal to now
        // is not listed here and can still be reactivated.
        var rows = await uow.Connection.QueryAsync<Row>(
            new CommandDefinition(Select + " where status = 'open' and reactivate_until_utc < @NowUtc order by reactivate_until_utc limit @Limit;",
                new { NowUtc = nowUtc, Limit = limit }, uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    public async Task<bool> TryFinalizeAsync(Guid closureId, string tenantId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Same two-step pattern as reactivation, but with a strict < on the deadline, so at the
        // exact deadline only reactivation can succeed.
        return await uow.Connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                with c as (
                    update tenant_closures set status = 'finalized', finalized_utc = @NowUtc, updated_utc = now()
                    where id = @Id and tenant_id = @TenantId and status = 'open' and reactivate_until_utc < @NowUtc
                    returning 1
                ), t as (
                    update tenant set closure_state = 'closed', updated_utc = now()
                    where id = @TenantId and closure_state = 'closing' and exists (select 1 from c)
                    returning 1
                )
                select exists (select 1 from t);
                """,
                new { Id = closureId, TenantId = tenantId, NowUtc = nowUtc }, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Unknown status strings map to Open. Null or blank steps, or the JSON literal null, become
    /// empty steps.
    /// </summary>
    private static TenantClosure Map(Row r) => new(
        r.Id,
        r.TenantId,
        r.RequestedByUserId,
        r.Reason,
        r.Status switch { "reactivated" => TenantClosureStatus.Reactivated, "finalized" => TenantClosureStatus.Finalized, _ => TenantClosureStatus.Open },
        r.RequestedUtc,
        r.ReactivateUntilUtc,
        r.ReactivatedUtc,
        r.ReactivatedByUserId,
        r.FinalizedUtc,
        string.IsNullOrWhiteSpace(r.StepsJson)
            ? new TenantClosureSteps()
            : JsonSerializer.Deserialize<TenantClosureSteps>(r.StepsJson, Json) ?? new TenantClosureSteps());

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading the
    /// steps JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Flat row shape for Dapper. Non-null string properties default to empty until a column value
    /// is bound.
    /// </summary>
    private sealed class Row
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = "";
        public string RequestedByUserId { get; init; } = "";
        public string? Reason { get; init; }
        public string Status { get; init; } = "";
        public DateTimeOffset RequestedUtc { get; init; }
        public DateTimeOffset ReactivateUntilUtc { get; init; }
        public DateTimeOffset? ReactivatedUtc { get; init; }
        public string? ReactivatedByUserId { get; init; }
        public DateTimeOffset? FinalizedUtc { get; init; }
        public string? StepsJson { get; init; }
    }
}
