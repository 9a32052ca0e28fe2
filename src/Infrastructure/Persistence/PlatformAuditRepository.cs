/*
 * Appends platform audit events and pages through them, using the unit of work's connection and
 * transaction, so an appended event commits or rolls back with the surrounding work. Listing
 * filters by action and actor, returns newest events first, and reports the total number of
 * matches for paging.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class PlatformAuditRepository : IPlatformAuditRepository
{
    private readonly IUnitOfWork _uow;
    public PlatformAuditRepository(IUnitOfWork uow) { _uow = uow; }

    public Task AppendAsync(PlatformAuditEvent auditEvent, CancellationToken ct)
    {
        const string sql = """
            insert into platform_audit_events (id, actor_user_id, action, target_type, target_id, occurred_utc, metadata_json)
            values (@Id, @ActorUserId, @Action, @TargetType, @TargetId, @OccurredUtc, @MetadataJson::jsonb);
            """;
        return _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                auditEvent.Id,
                auditEvent.ActorUserId,
                auditEvent.Action,
                auditEvent.TargetType,
                auditEvent.TargetId,
                auditEvent.OccurredUtc,
                auditEvent.MetadataJson,
            },
            _uow.Transaction, cancellationToken: ct));
    }

    public async Task<(IReadOnlyList<PlatformAuditEvent> Items, int Total)> ListAsync(
        string? action, string? actorUserId, int skip, int take, CancellationToken ct)
    {
        // A null filter disables its condition. count(*) over() repeats the full match count,
        // taken before offset and limit, on every row, and ordering by id after time keeps pages
        // stable when timestamps tie.
        const string sql = """
            select id Id, actor_user_id ActorUserId, action Action, target_type TargetType, target_id TargetId,
                   occurred_utc OccurredUtc, metadata_json::text MetadataJson, count(*) over() Total
            from platform_audit_events
            where (@Action::text is null or action = @Action)
              and (@ActorUserId::text is null or actor_user_id = @ActorUserId)
            order by occurred_utc desc, id
            offset @Skip limit @Take;
            """;
        var rows = (await _uow.Connection.QueryAsync<AuditRow>(
            new CommandDefinition(sql, new { Action = action, ActorUserId = actorUserId, Skip = skip, Take = take },
                _uow.Transaction, cancellationToken: ct))).ToList();
        var events = rows.Select(r => new PlatformAuditEvent(r.Id, r.ActorUserId, r.Action, r.TargetType,
            r.TargetId, r.OccurredUtc, r.MetadataJson)).ToList();
        // An empty page, for example one whose skip runs past the end, reports a total of 0 even
        // when matches exist.
        return (events, rows.Count == 0 ? 0 : rows[0].Total);
    }

    private sealed class AuditRow
    {
        public Guid Id { get; init; }
        public string ActorUserId { get; init; } = "";
        public string Action { get; init; } = "";
        public string? TargetType { get; init; }
        public string? TargetId { get; init; }
        public DateTimeOffset OccurredUtc { get; init; }
        public string? MetadataJson { get; init; }
        public int Total { get; init; }
    }
}
