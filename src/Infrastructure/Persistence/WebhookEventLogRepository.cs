/*
 * Lists, replays and purges webhook delivery records stored in delivery.message and
 * delivery.attempt, using Dapper on the connection and transaction of a shared unit of work.
 * ListAsync builds a filtered WHERE clause, counts the matching messages, fetches one page with
 * each message's latest attempt, and then works out a replay flag per row in memory. Replay is
 * split into two steps: reads that return candidates, either one by id or many by entity and
 * period, and a conditional update that claims the single allowed replay. Attempt history is
 * limited to one company through a join to the message, while the purge removes old attempts
 * across every company.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Dapper-based implementation of <see cref="IWebhookEventLogRepository"/>.
/// All queries run within the <see cref="IUnitOfWork"/> transaction and connection.
/// </summary>
public sealed class WebhookEventLogRepository : IWebhookEventLogRepository
{
    /// <summary>
    /// Supplies both the connection and the transaction for every command; this class never opens,
    /// commits or disposes them, so the caller decides the transaction scope.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public WebhookEventLogRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    // ---------------------------------------------------------------------------
    // Paginated event log listing
    // ---------------------------------------------------------------------------

    public async Task<WebhookEventLogPage> ListAsync(WebhookEventLogFilter filter, CancellationToken ct)
    {
        // Both the count query and the page query below share this WHERE text and this parameter
        // object, so the total always describes the same set as the page.
        var (where, parameters) = BuildWhereClause(filter);

        // The lateral subquery returns at most one row per message, and ON true keeps messages
        // that have no attempts, so this counts matching messages exactly once each.
        var countSql = $"""
            SELECT COUNT(*)
            FROM delivery.message m
            LEFT JOIN LATERAL (
                SELECT a.response_status_code, a.error_message, a.endpoint_url, a.created_at
                FROM delivery.attempt a
                WHERE a.message_id = m.id
                ORDER BY a.created_at DESC
                LIMIT 1
            ) last_a ON true
            {where}
            """;

        // last_a picks each message's newest attempt by created_at, and its columns come back null
        // when no attempt exists; the aliases must match WebhookEventLogRaw property names for
        // Dapper to map them.
        var dataSql = $"""
            SELECT
                m.id                      AS MessageId,
                m.event_name              AS EventName,
                m.entity_id               AS EntityId,
                m.entity_type             AS EntityType,
                m.status                  AS Status,
                last_a.endpoint_url       AS EndpointUrl,
                m.created_at              AS CreatedAt,
                last_a.created_at         AS LastAttemptAt,
                m.delivered_at            AS DeliveredAt,
                m.attempt_count           AS AttemptCount,
                last_a.response_status_code AS LastHttpStatusCode,
                last_a.error_message      AS LastErrorMessage,
                m.replay_used             AS ReplayUsed,
                m.first_success_at        AS FirstSuccessAt
            FROM delivery.message m
            LEFT JOIN LATERAL (
                SELECT a.response_status_code, a.error_message, a.endpoint_url, a.created_at
                FROM delivery.attempt a
                WHERE a.message_id = m.id
                ORDER BY a.created_at DESC
                LIMIT 1
            ) last_a ON true
            {where}
            ORDER BY m.created_at DESC
            LIMIT @PageSize OFFSET @Offset
            """;

        // Pages are 1-based and values below 1 are treated as page 1: Page 3 with PageSize 20
        // gives offset 40, while Page 0 or -5 gives offset 0.
        int offset = (Math.Max(1, filter.Page) - 1) * filter.PageSize;
        // These are added after BuildWhereClause and go into the shared object as well; the count
        // SQL simply has no placeholders for them.
        parameters.Add("PageSize", filter.PageSize);
        parameters.Add("Offset", offset);

        var countCmd = new CommandDefinition(countSql, parameters, transaction: _uow.Transaction,
            cancellationToken: ct);
        var dataCmd = new CommandDefinition(dataSql, parameters, transaction: _uow.Transaction,
            cancellationToken: ct);

        // The two queries run one after the other because they share a single connection and
        // transaction.
        int total = await _uow.Connection.QuerySingleAsync<int>(countCmd);
        var raws = await _uow.Connection.QueryAsync<WebhookEventLogRaw>(dataCmd);

        // Taking the time once means every row on the page is judged against the same instant when
        // its replay flag is worked out.
        var now = DateTimeOffset.UtcNow;
        var items = raws.Select(r => MapRow(r, now)).ToList();

        return new WebhookEventLogPage
        {
            Items = items,
            TotalCount = total,
            Page = filter.Page,
            PageSize = filter.PageSize,
        };
    }

    // ---------------------------------------------------------------------------
    // Attempt history for a message
    // ---------------------------------------------------------------------------

    public async Task<IReadOnlyList<WebhookAttemptRow>> ListAttemptsAsync(
        Guid messageId, Guid companyId, CancellationToken ct)
    {
        // Success is computed in SQL; when response_status_code is null, BETWEEN yields SQL NULL
        // rather than false. The join to message limits results to the company, so a message from
        // another company returns an empty list, not an error.
        const string sql = """
            SELECT
                a.id               AS AttemptId,
                a.message_id       AS MessageId,
                a.attempt_number   AS AttemptNumber,
                a.endpoint_url     AS EndpointUrl,
                a.response_status_code AS HttpStatusCode,
                (a.response_status_code BETWEEN 200 AND 299) AS Success,
                a.duration_ms      AS DurationMs,
                a.error_message    AS ErrorMessage,
                a.created_at       AS CreatedAt,
                a.is_manual_replay AS IsManualReplay
            FROM delivery.attempt a
            INNER JOIN delivery.message m ON m.id = a.message_id
            WHERE a.message_id = @MessageId
              AND m.company_id  = @CompanyId
            ORDER BY a.created_at ASC;
            """;

        var cmd = new CommandDefinition(sql,
            new { MessageId = messageId, CompanyId = companyId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<WebhookAttemptRow>(cmd);
        return rows.ToList();
    }

    // ---------------------------------------------------------------------------
    // Replay support
    // ---------------------------------------------------------------------------

    public async Task<bool> AcceptReplayAsync(
        Guid messageId,
        Guid companyId,
        string requestedByUserId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The extra WHERE conditions turn this update into a one-time claim: only a message that
        // has succeeded at least once and has not been replayed matches, and a second call changes
        // zero rows. Setting next_retry_at to @Now marks the message Pending and due at once.
        const string sql = """
            UPDATE delivery.message
            SET status          = 'Pending',
                next_retry_at   = @Now,
                replay_used     = true,
                replay_used_at  = @Now,
                replay_requested_by_user_id = @RequestedByUserId,
                updated_at      = @Now
            WHERE id            = @MessageId
              AND company_id    = @CompanyId
              AND replay_used   = false
              AND first_success_at IS NOT NULL;
            """;

        var cmd = new CommandDefinition(sql,
            new { MessageId = messageId, CompanyId = companyId, RequestedByUserId = requestedByUserId, Now = now },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        int affected = await _uow.Connection.ExecuteAsync(cmd);
        // False covers a missing id, a message of another company, a replay already used, and a
        // message that never succeeded; the caller cannot tell these cases apart.
        return affected > 0;
    }

    /// <summary>
    /// Returns null when no message has this id within the given company.
    /// </summary>
    public async Task<WebhookBatchReplayCandidate?> GetCandidateByIdAsync(
        Guid messageId, Guid companyId, CancellationToken ct)
    {
        const string sql = """
            SELECT
                m.id              AS MessageId,
                m.event_name      AS EventName,
                m.entity_id       AS EntityId,
                m.status          AS Status,
                m.created_at      AS CreatedAt,
                m.first_success_at AS FirstSuccessAt,
                m.replay_used     AS ReplayUsed
            FROM delivery.message m
            WHERE m.id         = @MessageId
              AND m.company_id = @CompanyId;
            """;

        var cmd = new CommandDefinition(sql,
            new { MessageId = messageId, CompanyId = companyId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return await _uow.Connection.QueryFirstOrDefaultAsync<WebhookBatchReplayCandidate>(cmd);
    }

    public async Task<IReadOnlyList<WebhookBatchReplayCandidate>> GetBatchCandidatesAsync(
        WebhookBatchReplayFilter filter, CancellationToken ct)
    {
        // Here ErrorsOnly excludes only 'Delivered', whereas the list filter in BuildWhereClause
        // also excludes 'Processing' and 'Pending'. The clause is a fixed literal, so no input is
        // spliced into the SQL.
        var statusClause = filter.ErrorsOnly
            ? "AND m.status NOT IN ('Delivered')"
            : string.Empty;

        // Both period bounds are inclusive, and candidates come back oldest first.
        var sql = $"""
            SELECT
                m.id              AS MessageId,
                m.event_name      AS EventName,
                m.entity_id       AS EntityId,
                m.status          AS Status,
                m.created_at      AS CreatedAt,
                m.first_success_at AS FirstSuccessAt,
                m.replay_used     AS ReplayUsed
            FROM delivery.message m
            WHERE m.company_id  = @CompanyId
              AND m.entity_id   = @EntityId
              AND m.created_at >= @PeriodStart
              AND m.created_at <= @PeriodEnd
              {statusClause}
            ORDER BY m.created_at ASC;
            """;

        // Dapper uses the anonymous object's property names (CompanyId, EntityId, PeriodStart,
        // PeriodEnd) as the parameter names.
        var cmd = new CommandDefinition(sql,
            new { filter.CompanyId, filter.EntityId, filter.PeriodStart, filter.PeriodEnd },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<WebhookBatchReplayCandidate>(cmd);
        return rows.ToList();
    }

    // ---------------------------------------------------------------------------
    // Retention purge
    // ---------------------------------------------------------------------------

    public Task<int> PurgeAttemptsOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct)
    {
        // Removes attempts older than the cutoff for every company, and the comparison is strict.
        // Message rows stay, so a message whose attempts were all purged later lists with null
        // endpoint, status code and last-attempt fields.
        const string sql = """
            DELETE FROM delivery.attempt
            WHERE created_at < @Cutoff;
            """;

        var cmd = new CommandDefinition(sql,
            new { Cutoff = cutoff },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        // Returns the number of deleted rows; the task is passed straight back without being
        // awaited here.
        return _uow.Connection.ExecuteAsync(cmd);
    }

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    private static (string whereClause, DynamicParameters parameters) BuildWhereClause(
        WebhookEventLogFilter f)
    {
        // Condition strings are fixed text, and every caller-supplied value travels as a named
        // parameter.
        var p = new DynamicParameters();
        p.Add("CompanyId", f.CompanyId);

        // The company condition is always present, so the returned clause is never an empty WHERE.
        var conditions = new List<string> { "m.company_id = @CompanyId" };

        if (f.From.HasValue)
        {
            conditions.Add("m.created_at >= @From");
            p.Add("From", f.From.Value);
        }

        if (f.To.HasValue)
        {
            conditions.Add("m.created_at <= @To");
            p.Add("To", f.To.Value);
        }

        // Null, empty or whitespace-only names are ignored; other names are trimmed and compared
        // for equality.
        if (!string.IsNullOrWhiteSpace(f.EventName))
        {
            conditions.Add("m.event_name = @EventName");
            p.Add("EventName", f.EventName.Trim());
        }

        if (f.EntityId.HasValue)
        {
            conditions.Add("m.entity_id = @EntityId");
            p.Add("EntityId", f.EntityId.Value);
        }

        if (!string.IsNullOrWhiteSpace(f.Status))
        {
            conditions.Add("m.status = @Status");
            p.Add("Status", f.Status.Trim());
        }

        // This can conflict with an explicit Status: Status "Pending" together with ErrorsOnly
        // matches no rows.
        if (f.ErrorsOnly)
            conditions.Add("m.status NOT IN ('Delivered', 'Processing', 'Pending')");

        return ("WHERE " + string.Join(" AND ", conditions), p);
    }

    /// <summary>
    /// Length of time after the first successful delivery during which MapRow reports a replay as
    /// available.
    /// </summary>
    private static readonly TimeSpan ReplayWindow = TimeSpan.FromDays(7);

    private static WebhookEventLogRow MapRow(WebhookEventLogRaw r, DateTimeOffset now)
    {
        // The bound is inclusive: with a first success at noon on some day, a now exactly seven
        // days later still yields true, and one second after that yields false. A message that
        // never succeeded or has used its replay is always false.
        bool replayAvailable = r.FirstSuccessAt.HasValue
            && !r.ReplayUsed
            && (now <= r.FirstSuccessAt.Value.Add(ReplayWindow));

        return new WebhookEventLogRow
        {
            MessageId = r.MessageId,
            EventName = r.EventName,
            EntityId = r.EntityId,
            EntityType = r.EntityType,
            Status = r.Status,
            EndpointUrl = r.EndpointUrl,
            CreatedAt = r.CreatedAt,
            LastAttemptAt = r.LastAttemptAt,
            DeliveredAt = r.DeliveredAt,
            AttemptCount = r.AttemptCount,
            LastHttpStatusCode = r.LastHttpStatusCode,
            LastErrorMessage = r.LastErrorMessage,
            ReplayAvailable = replayAvailable,
            ReplayUsed = r.ReplayUsed,
        };
    }

    // ---------------------------------------------------------------------------
    // Raw mapping type
    // ---------------------------------------------------------------------------

    private sealed class WebhookEventLogRaw
    {
        public Guid MessageId { get; set; }
        public string EventName { get; set; } = string.Empty;
        public Guid EntityId { get; set; }
        public string EntityType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// This property and the other nullable ones filled from last_a stay null when the message
        /// has no attempt rows.
        /// </summary>
        public string? EndpointUrl { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? LastAttemptAt { get; set; }
        public DateTimeOffset? DeliveredAt { get; set; }
        public int AttemptCount { get; set; }
        public int? LastHttpStatusCode { get; set; }
        public string? LastErrorMessage { get; set; }
        public bool ReplayUsed { get; set; }
        /// <summary>
        /// Read only to work out ReplayAvailable in MapRow; it is not copied onto
        /// WebhookEventLogRow.
        /// </summary>
        public DateTimeOffset? FirstSuccessAt { get; set; }
    }
}
