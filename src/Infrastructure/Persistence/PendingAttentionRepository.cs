/*
 * Counts items awaiting a user's attention in a tenant and tracks when that user last viewed them.
 * All reads and writes are keyed by tenant and user and run on the unit of work's connection and
 * transaction. CountActiveAsync computes the count, while GetLastViewedUtcAsync and
 * RecordViewedAsync read and advance the stored view time.
 */
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

public sealed class PendingAttentionRepository : IPendingAttentionRepository
{
    private readonly IUnitOfWork _uow;

    public PendingAttentionRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Adds three counts. The first counts open document requests tied to an efatura import row of
    /// the same tenant, for any member. The second and third count pending accounting
    /// relationships, and sponsorship requests from the last 30 days, where this tenant is the
    /// client; these count only for owner, admin or superowner. For example, 2 open requests and 1
    /// pending relationship give 3 for an owner, 2 for a member with another role, and 0 for a
    /// non-member.
    /// </summary>
    public Task<int> CountActiveAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = """
            select
              (select count(*)
                 from document_requests r
                 join efatura_import_rows e on e.id = r.efatura_import_row_id and e.tenant_id = r.tenant_id
                where r.tenant_id = @TenantId and r.status = 'open'
                  and exists (select 1 from tenant_users m where m.tenant_id = @TenantId and m.user_id = @UserId))
            + (select count(*)
                 from accounting_relationships r
                 join tenant_users tu on tu.tenant_id = r.client_tenant_id and tu.user_id = @UserId
                where r.client_tenant_id = @TenantId and r.status = 'pending'
                  and tu.role in ('owner', 'admin', 'superowner'))
            + (select count(*)
                 from accounting_sponsorships s
                 join tenant_users tu on tu.tenant_id = s.client_tenant_id and tu.user_id = @UserId
                where s.client_tenant_id = @TenantId and s.status = 'requested' and s.requested_utc > now() - interval '30 days'
                  and tu.role in ('owner', 'admin', 'superowner'));
            """;
        var command = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId },
            _uow.Transaction,
            cancellationToken: ct);
        return _uow.Connection.ExecuteScalarAsync<int>(command);
    }

    public async Task<DateTimeOffset?> GetLastViewedUtcAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = """
            select last_viewed_utc from pending_attention_views where tenant_id = @TenantId and user_id = @UserId;
            """;
        var command = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId },
            _uow.Transaction,
            cancellationToken: ct);
        var utc = await _uow.Connection.QuerySingleOrDefaultAsync<DateTime?>(command);
        // The column comes back as a DateTime. Marking it UTC before wrapping keeps the offset at
        // zero, since an unspecified kind would be read as local time.
        return utc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc)) : null;
    }

    public async Task<bool> RecordViewedAsync(string tenantId, string userId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Keyed by (tenant_id, user_id). The insert selects from the caller's own
        // tenant_users membership row, so nothing is recorded for a non-member, and
        // the stored timestamp never moves backwards.
        const string sql = """
            insert into pending_attention_views (tenant_id, user_id, last_viewed_utc)
            select m.tenant_id, m.user_id, @NowUtc from tenant_users m where m.tenant_id = @TenantId and m.user_id = @UserId
            on conflict (tenant_id, user_id) do update
               set last_viewed_utc = greatest(pending_attention_views.last_viewed_utc, excluded.last_viewed_utc);
            """;
        var command = new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId, NowUtc = nowUtc },
            _uow.Transaction,
            cancellationToken: ct);
        // Returns true whenever a membership row exists, because the conflict update counts as an
        // affected row even when greatest keeps the older value. With 10:00 stored and now 09:55,
        // the value stays 10:00 and the call still returns true.
        return await _uow.Connection.ExecuteAsync(command) > 0;
    }
}
