/*
 * Appends one delivery.attempt row for each delivery attempt, including manual replays, inside the
 * caller's unit-of-work transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Infrastructure.Persistence;

public sealed class DeliveryAttemptRepository : IDeliveryAttemptRepository
{
    private readonly IUnitOfWork _uow;

    public DeliveryAttemptRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task InsertAsync(DeliveryAttempt attempt, CancellationToken ct)
    {
        // RequestPayload is cast to jsonb, so it must be valid JSON text or PostgreSQL rejects the
        // insert. EndpointUrl is stored per attempt.
        const string sql = @"
INSERT INTO delivery.attempt (
    id,
    message_id,
    attempt_number,
    request_payload,
    response_status_code,
    response_body,
    error_message,
    duration_ms,
    created_at,
    is_manual_replay,
    replay_requested_by_user_id,
    replay_requested_at,
    endpoint_url
)
VALUES (
    @Id,
    @MessageId,
    @AttemptNumber,
    @RequestPayload::jsonb,
    @ResponseStatusCode,
    @ResponseBody,
    @ErrorMessage,
    @DurationMs,
    @CreatedAt,
    @IsManualReplay,
    @ReplayRequestedByUserId,
    @ReplayRequestedAt,
    @EndpointUrl
);";

        // The anonymous object's property names match the @ parameters one for one.
        var command = new CommandDefinition(sql, new
        {
            attempt.Id,
            attempt.MessageId,
            attempt.AttemptNumber,
            attempt.RequestPayload,
            attempt.ResponseStatusCode,
            attempt.ResponseBody,
            attempt.ErrorMessage,
            attempt.DurationMs,
            attempt.CreatedAt,
            attempt.IsManualReplay,
            attempt.ReplayRequestedByUserId,
            attempt.ReplayRequestedAt,
            attempt.EndpointUrl
        }, _uow.Transaction, cancellationToken: ct);

        // The task is returned without awaiting, and the affected-row count is not surfaced to
        // callers.
        return _uow.Connection.ExecuteAsync(command);
    }
}
