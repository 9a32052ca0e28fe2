/*
 * Writes worker log entries to delivery.execution_log and prunes old ones. Both commands join the
 * caller's unit-of-work transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Infrastructure.Persistence;

public sealed class DeliveryExecutionLogRepository : IDeliveryExecutionLogRepository
{
    private readonly IUnitOfWork _uow;

    public DeliveryExecutionLogRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task InsertAsync(DeliveryExecutionLog log, CancellationToken ct)
    {
        const string sql = @"INSERT INTO delivery.execution_log (
    id,
    worker_instance,
    message,
    level,
    created_at
)
VALUES (
    @Id,
    @WorkerInstance,
    @Message,
    @Level,
    @CreatedAt
);";

        var command = new CommandDefinition(sql, new
        {
            log.Id,
            log.WorkerInstance,
            log.Message,
            log.Level,
            log.CreatedAt
        }, _uow.Transaction, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Removes only rows strictly older than the cutoff, so a row stamped exactly at the cutoff
    /// stays. Returns how many rows were deleted. For example, a cutoff of now minus seven days
    /// keeps the last week.
    /// </summary>
    public Task<int> DeleteOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct)
    {
        const string sql = @"DELETE FROM delivery.execution_log WHERE created_at < @Cutoff;";

        var command = new CommandDefinition(sql, new { Cutoff = cutoff }, _uow.Transaction, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }
}
