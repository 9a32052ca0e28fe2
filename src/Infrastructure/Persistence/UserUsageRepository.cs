/*
 * Records user activity as per-user, per-channel session rows in PostgreSQL through Dapper,
 * reports aggregated usage per tenant member, and folds old sessions into monthly totals. All
 * three methods use the connection and transaction held by the injected unit of work. TouchAsync
 * begins and finishes its own transaction only when none is active, while the report and purge
 * queries run in whatever transaction is current. Rows written by TouchAsync are the ones
 * ListForTenantsAsync aggregates and PurgeAsync later moves into metrics.user_usage_monthly.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Metering;

namespace PririVel.Infrastructure.Persistence;

public sealed class UserUsageRepository(IUnitOfWork uow) : IUserUsageRepository
{
    /// <summary>Read-modify-write on metrics.user_sessions, serialized per-user with
    /// pg_advisory_xact_lock (transaction-scoped — released automatically at commit).</summary>
    public async Task TouchAsync(string userId, string channel, DateTimeOffset nowUtc,
        bool isLogin, string? area, TimeSpan sessionGap, CancellationToken ct)
    {
        // When a transaction is already open, the caller owns it, so this method neither commits
        // it nor rolls it back.
        var ownsTransaction = uow.Transaction is null;
        if (ownsTransaction) await uow.BeginAsync(ct);
        try
        {
            // The lock key combines user and channel, so concurrent touches for the same pair wait
            // here until the holder's transaction ends. Without it, two callers could both find no
            // open session and each insert one. Touches on different channels of one user do not
            // block each other.
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0));",
                new { Key = $"usage:{userId}:{channel}" }, uow.Transaction, cancellationToken: ct));

            // Example: nowUtc 10:30 with a 30-minute sessionGap gives Since 10:00, so a session
            // last seen at 10:05 is extended and one last seen at 9:55 is not. PageViews is 1 only
            // when an area is given.
            var args = new
            {
                UserId = userId, Channel = channel, Now = nowUtc, IsLogin = isLogin,
                PageViews = area is null ? 0 : 1, Since = nowUtc - sessionGap
            };
            // Extend the newest session inside the inactivity gap; otherwise open a new one.
            var sessionId = await uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(
                """
                UPDATE metrics.user_sessions s
                SET last_seen_utc = GREATEST(s.last_seen_utc, @Now),
                    login_utc = CASE WHEN @IsLogin AND s.login_utc IS NULL THEN @Now ELSE s.login_utc END,
                    page_view_count = s.page_view_count + @PageViews
                WHERE s.id = (
                    SELECT id FROM metrics.user_sessions
                    WHERE user_id = @UserId AND channel = @Channel AND last_seen_utc >= @Since
                    ORDER BY last_seen_utc DESC LIMIT 1)
                RETURNING s.id;
                """, args, uow.Transaction, cancellationToken: ct));

            // No session fell inside the gap. The new row starts and is last seen at the same
            // instant, so its duration stays zero until a later touch extends it.
            if (sessionId is null)
            {
                sessionId = await uow.Connection.QuerySingleAsync<Guid>(new CommandDefinition(
                    """
                    INSERT INTO metrics.user_sessions (user_id, channel, started_utc, last_seen_utc, login_utc, page_view_count)
                    VALUES (@UserId, @Channel, @Now, @Now, CASE WHEN @IsLogin THEN @Now END, @PageViews)
                    RETURNING id;
                    """, args, uow.Transaction, cancellationToken: ct));
            }

            // The page view is tied to whichever session was just extended or created.
            if (area is not null)
                await uow.Connection.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO metrics.user_page_views (session_id, user_id, area, occurred_utc) VALUES (@SessionId, @UserId, @Area, @Now);",
                    new { SessionId = sessionId, UserId = userId, Area = area, Now = nowUtc },
                    uow.Transaction, cancellationToken: ct));

            if (ownsTransaction) await uow.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token caused the
            // failure. The bare throw keeps the original stack trace.
            if (ownsTransaction) await uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>Usage per member, scoped to the given tenants (ANY array),
    /// excluding every account that also belongs to the excluded tenant.</summary>
    public async Task<IReadOnlyList<UserUsageRow>> ListForTenantsAsync(IReadOnlyCollection<string> tenantIds,
        string excludeMembersOfTenantId, DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit,
        CancellationToken ct)
    {
        // An empty `= ANY(...)` yields zero rows anyway, but skip the round trip.
        if (tenantIds.Count == 0) return [];
        // A session counts when it overlaps [From, To), and its full duration goes into
        // TotalSeconds without clipping to the window. Logins counts only logins inside the
        // window. A user in two requested tenants yields one row per tenant, and anyone also in
        // the excluded tenant is dropped entirely. A blank or whitespace-only name falls back to
        // email, then to "". A limit of 0 or less becomes 1.
        var rows = await uow.Connection.QueryAsync<UsageRow>(new CommandDefinition(
            """
            SELECT tu.tenant_id AS TenantId,
                   u.id AS UserId,
                   COALESCE(NULLIF(btrim(u.name), ''), u.email, '') AS DisplayName,
                   (COUNT(*) FILTER (WHERE s.login_utc >= @From AND s.login_utc < @To))::int AS Logins,
                   MAX(s.login_utc) FILTER (WHERE s.login_utc >= @From AND s.login_utc < @To) AS LastLoginUtc,
                   MAX(s.last_seen_utc) AS LastSeenUtc,
                   COUNT(*)::int AS Sessions,
                   COALESCE(SUM(EXTRACT(EPOCH FROM (s.last_seen_utc - s.started_utc))), 0)::bigint AS TotalSeconds,
                   COALESCE(SUM(s.page_view_count), 0)::int AS PageViews
            FROM metrics.user_sessions s
            JOIN public."user" u ON u.id = s.user_id
            JOIN public.tenant_users tu ON tu.user_id = s.user_id AND tu.tenant_id = ANY(@TenantIds)
            WHERE s.started_utc < @To AND s.last_seen_utc >= @From
              AND NOT EXISTS (SELECT 1 FROM public.tenant_users f WHERE f.user_id = u.id AND f.tenant_id = @Exclude)
            GROUP BY tu.tenant_id, u.id, u.name, u.email
            ORDER BY MAX(s.last_seen_utc) DESC, u.id
            LIMIT @Limit;
            """, new { TenantIds = tenantIds.ToArray(), Exclude = excludeMembersOfTenantId,
                From = fromUtc, To = toUtc, Limit = Math.Max(1, limit) },
            uow.Transaction, cancellationToken: ct));

        // SpecifyKind forces Kind to Utc, so the DateTimeOffset gets a zero offset instead of the
        // local offset an Unspecified value would receive.
        return rows.Select(r => new UserUsageRow(r.TenantId, r.UserId, r.DisplayName, r.Logins,
            r.LastLoginUtc is { } l ? new DateTimeOffset(DateTime.SpecifyKind(l, DateTimeKind.Utc)) : null,
            new DateTimeOffset(DateTime.SpecifyKind(r.LastSeenUtc, DateTimeKind.Utc)),
            r.Sessions, r.TotalSeconds, r.PageViews)).ToList();
    }

    /// <summary>Folds the oldest raw sessions into the monthly rollup and deletes them.
    /// Chunked; returns the number of sessions purged.</summary>
    public async Task<int> PurgeAsync(DateTimeOffset cutoffUtc, int maxSessions, CancellationToken ct)
    {
        // Each call deletes up to Max of the earliest-started sessions before the cutoff, and both
        // data-modifying CTEs run even though only old is read at the end. Each session's full
        // duration lands in the UTC month it started. ON CONFLICT adds into an existing month row,
        // so repeated chunks accumulate. Example: a month row with 10 sessions that receives 4
        // more becomes 14. A return value below the clamped Max means no older sessions remained
        // at that moment.
        return await uow.Connection.QuerySingleAsync<int>(new CommandDefinition(
            """
            WITH old AS (
                DELETE FROM metrics.user_sessions
                WHERE id IN (SELECT id FROM metrics.user_sessions WHERE started_utc < @Cutoff ORDER BY started_utc LIMIT @Max)
                RETURNING user_id, channel, started_utc, last_seen_utc, login_utc, page_view_count
            ), folded AS (
                INSERT INTO metrics.user_usage_monthly AS m (user_id, channel, month, sessions, logins, total_seconds, page_views)
                SELECT user_id, channel, (date_trunc('month', started_utc AT TIME ZONE 'UTC'))::date,
                       COUNT(*)::int,
                       (COUNT(*) FILTER (WHERE login_utc IS NOT NULL))::int,
                       COALESCE(SUM(EXTRACT(EPOCH FROM (last_seen_utc - started_utc))), 0)::bigint,
                       COALESCE(SUM(page_view_count), 0)::int
                FROM old
                GROUP BY user_id, channel, (date_trunc('month', started_utc AT TIME ZONE 'UTC'))::date
                ON CONFLICT (user_id, channel, month) DO UPDATE SET
                    sessions = m.sessions + EXCLUDED.sessions,
                    logins = m.logins + EXCLUDED.logins,
                    total_seconds = m.total_seconds + EXCLUDED.total_seconds,
                    page_views = m.page_views + EXCLUDED.page_views
                RETURNING 1
            )
            SELECT COUNT(*)::int FROM old;
            """, new { Cutoff = cutoffUtc, Max = Math.Max(1, maxSessions) }, uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in the report query.
    /// LastLoginUtc is nullable because the filtered MAX yields null when no login falls in the
    /// window.
    /// </summary>
    private sealed class UsageRow
    {
        public string TenantId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public int Logins { get; set; }
        public DateTime? LastLoginUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int Sessions { get; set; }
        public long TotalSeconds { get; set; }
        public int PageViews { get; set; }
    }
}
