/*
 * Stores outbound delivery messages in PostgreSQL through Dapper and moves them through a status
 * lifecycle. EnqueueAsync inserts a message once per idempotency key. LockPendingBatchAsync claims
 * due messages by setting them to Processing. A worker then ends each claim with
 * MarkDeliveredAsync, ScheduleRetryAsync or MarkDeadLetterAsync, and RecoverStuckProcessingAsync
 * returns claims that stalled to the retry queue. Every query runs on the shared unit of work's
 * connection and transaction, so claims and status changes commit or roll back with the caller's
 * other work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Infrastructure.Persistence;

public sealed class DeliveryRepository : IDeliveryRepository
{
    /// <summary>
    /// Supplies the connection and current transaction for every command; this class never opens,
    /// commits or disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public DeliveryRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<Guid?> EnqueueAsync(DeliveryMessage message, CancellationToken ct)
    {
        const string sql = @"
INSERT INTO delivery.message (
    id,
    company_id,
    event_name,
    entity_type,
    entity_id,
    payload,
    status,
    attempt_count,
    next_retry_at,
    idempotency_key,
    created_at,
    updated_at
)
VALUES (
    @Id,
    @CompanyId,
    @EventName,
    @EntityType,
    @EntityId,
    @Payload::jsonb,
    @Status,
    @AttemptCount,
    @NextRetryAt,
    @IdempotencyKey,
    @CreatedAt,
    @UpdatedAt
)
ON CONFLICT (idempotency_key) DO NOTHING
RETURNING id;";

        // Status is written as the enum name, which Map later parses back case-insensitively.
        var inserted = await _uow.Connection.QueryFirstOrDefaultAsync<Guid?>(
            new CommandDefinition(
                sql,
                new
                {
                    message.Id,
                    message.CompanyId,
                    message.EventName,
                    message.EntityType,
                    message.EntityId,
                    message.Payload,
                    Status = message.Status.ToString(),
                    message.AttemptCount,
                    message.NextRetryAt,
                    message.IdempotencyKey,
                    message.CreatedAt,
                    message.UpdatedAt
                },
                _uow.Transaction,
                cancellationToken: ct));

        // A null result means ON CONFLICT skipped the insert, because no row is returned when
        // nothing is written.
        if (inserted.HasValue)
            return inserted;

        // Looks up the id of the message that already holds this key, so a duplicate enqueue
        // yields the earlier message id rather than null.
        const string existingSql = @"
SELECT id
FROM delivery.message
WHERE idempotency_key = @IdempotencyKey
LIMIT 1;";

        return await _uow.Connection.QueryFirstOrDefaultAsync<Guid?>(
            new CommandDefinition(
                existingSql,
                new { message.IdempotencyKey },
                _uow.Transaction,
                cancellationToken: ct));
    }

    public async Task<IReadOnlyList<DeliveryMessage>> LockPendingBatchAsync(
        DateTimeOffset now,
        int batchSize,
        CancellationToken ct)
    {
        // The CTE picks due rows in creation order, whether they are new (no next_retry_at, so
        // created_at is used) or retries whose time has come. It skips rows whose company matches
        // a tenant with a closure_state other than 'active'. SKIP LOCKED makes concurrent workers
        // pass over rows another transaction already holds, so each message is claimed by one
        // batch. The update to Processing with updated_at = now() records the claim time that
        // RecoverStuckProcessingAsync compares against.
        const string sql = @"
WITH candidate AS (
    SELECT id
    FROM delivery.message
    WHERE status IN ('Pending', 'RetryScheduled')
      AND COALESCE(next_retry_at, created_at) <= @Now
      AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = delivery.message.company_id::text AND tact.closure_state <> 'active')
    ORDER BY created_at
    FOR UPDATE SKIP LOCKED
    LIMIT @BatchSize
)
UPDATE delivery.message m
SET
    status = 'Processing',
    updated_at = now()
FROM candidate c
WHERE m.id = c.id
RETURNING
    m.id AS Id,
    m.company_id AS CompanyId,
    m.event_name AS EventName,
    m.entity_type AS EntityType,
    m.entity_id AS EntityId,
    m.payload::text AS Payload,
    m.status AS StatusRaw,
    m.attempt_count AS AttemptCount,
    m.next_retry_at AS NextRetryAt,
    m.idempotency_key AS IdempotencyKey,
    m.created_at AS CreatedAt,
    m.updated_at AS UpdatedAt,
    m.delivered_at AS DeliveredAt,
    m.first_success_at AS FirstSuccessAt,
    m.replay_used AS ReplayUsed,
    m.replay_used_at AS ReplayUsedAt,
    m.replay_requested_by_user_id AS ReplayRequestedByUserId;";

        var rows = await _uow.Connection.QueryAsync<DeliveryMessageRow>(
            new CommandDefinition(
                sql,
                new { Now = now, BatchSize = batchSize },
                _uow.Transaction,
                cancellationToken: ct));

        // Materialised with ToList so the caller gets a fixed list after the reader is done.
        return rows.Select(Map).ToList();
    }

    public async Task MarkDeliveredAsync(Guid messageId, int attemptCount, CancellationToken ct)
    {
        // The COALESCE calls keep the first success times. If a message was delivered at T1 and is
        // marked delivered again at T2, delivered_at and first_success_at stay T1 while updated_at
        // becomes T2.
        const string sql = @"UPDATE delivery.message
SET
    status        = 'Delivered',
    attempt_count = @AttemptCount,
    next_retry_at = NULL,
    delivered_at  = COALESCE(delivered_at, now()),
    first_success_at = COALESCE(first_success_at, now()),
    updated_at    = now()
WHERE id = @MessageId;";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { MessageId = messageId, AttemptCount = attemptCount },
                _uow.Transaction,
                cancellationToken: ct));
    }

    public async Task ScheduleRetryAsync(
        Guid messageId,
        int attemptCount,
        DateTimeOffset nextRetryAt,
        CancellationToken ct)
    {
        // The row returns to the candidate set of LockPendingBatchAsync once next_retry_at is at
        // or before the polling time.
        const string sql = @"UPDATE delivery.message
SET
    status = 'RetryScheduled',
    attempt_count = @AttemptCount,
    next_retry_at = @NextRetryAt,
    updated_at = now()
WHERE id = @MessageId;";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    MessageId = messageId,
                    AttemptCount = attemptCount,
                    NextRetryAt = nextRetryAt
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    public async Task MarkDeadLetterAsync(
        Guid messageId,
        int attemptCount,
        string reason,
        string lastError,
        CancellationToken ct)
    {
        // Clearing next_retry_at and leaving the retryable statuses takes the message out of every
        // future batch.
        const string updateSql = @"UPDATE delivery.message
SET
    status = 'DeadLetter',
    attempt_count = @AttemptCount,
    next_retry_at = NULL,
    updated_at = now()
WHERE id = @MessageId;";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                updateSql,
                new { MessageId = messageId, AttemptCount = attemptCount },
                _uow.Transaction,
                cancellationToken: ct));

        // The upsert keeps one dead-letter row per message. A repeat call overwrites reason,
        // last_error and created_at, but the existing row keeps its id, so the freshly generated
        // Id is then discarded.
        const string deadLetterSql = @"INSERT INTO delivery.dead_letter (
    id,
    message_id,
    reason,
    last_error,
    created_at
)
VALUES (
    @Id,
    @MessageId,
    @Reason,
    @LastError,
    now()
)
ON CONFLICT (message_id) DO UPDATE
SET
    reason = EXCLUDED.reason,
    last_error = EXCLUDED.last_error,
    created_at = EXCLUDED.created_at;";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                deadLetterSql,
                new
                {
                    Id = Guid.NewGuid(),
                    MessageId = messageId,
                    Reason = reason,
                    LastError = lastError
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    public async Task<int> RecoverStuckProcessingAsync(
        DateTimeOffset processingBefore,
        DateTimeOffset nextRetryAt,
        CancellationToken ct)
    {
        // Releases claims that were never completed. With processingBefore set five minutes before
        // now, any row still in Processing whose claim or last update is older than that is
        // rescheduled. attempt_count is left unchanged. The return value is the number of rows
        // moved.
        const string sql = @"UPDATE delivery.message
SET
    status = 'RetryScheduled',
    next_retry_at = @NextRetryAt,
    updated_at = now()
WHERE status = 'Processing'
  AND updated_at < @ProcessingBefore;";

        return await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { ProcessingBefore = processingBefore, NextRetryAt = nextRetryAt },
                _uow.Transaction,
                cancellationToken: ct));
    }

    private static DeliveryMessage Map(DeliveryMessageRow row)
    {
        // If the stored text matches no enum name, TryParse fails and status keeps
        // default(DeliveryStatus), not an error.
        _ = Enum.TryParse<DeliveryStatus>(row.StatusRaw, ignoreCase: true, out var status);

        return new DeliveryMessage
        {
            Id = row.Id,
            CompanyId = row.CompanyId,
            EventName = row.EventName,
            EntityType = row.EntityType,
            EntityId = row.EntityId,
            Payload = row.Payload,
            Status = status,
            AttemptCount = row.AttemptCount,
            NextRetryAt = row.NextRetryAt,
            IdempotencyKey = row.IdempotencyKey,
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt,
            DeliveredAt = row.DeliveredAt,
            FirstSuccessAt = row.FirstSuccessAt,
            ReplayUsed = row.ReplayUsed,
            ReplayUsedAt = row.ReplayUsedAt,
            ReplayRequestedByUserId = row.ReplayRequestedByUserId
        };
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in the RETURNING list.
    /// StatusRaw holds the status as text so that Map can parse it leniently.
    /// </summary>
    private sealed class DeliveryMessageRow
    {
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string EventName { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public Guid EntityId { get; set; }
        public string Payload { get; set; } = "{}";
        public string StatusRaw { get; set; } = "Pending";
        public int AttemptCount { get; set; }
        public DateTimeOffset? NextRetryAt { get; set; }
        public string IdempotencyKey { get; set; } = string.Empty;
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset? DeliveredAt { get; set; }
        public DateTimeOffset? FirstSuccessAt { get; set; }
        public bool ReplayUsed { get; set; }
        public DateTimeOffset? ReplayUsedAt { get; set; }
        public string? ReplayRequestedByUserId { get; set; }
    }
}
