using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Persistence;

public interface IDeliveryExecutionLogRepository
{
    /// <summary>
    /// Logs grow without bound unless the cleanup below runs.
    /// </summary>
    Task InsertAsync(DeliveryExecutionLog log, CancellationToken ct);

    /// <summary>
    /// Remove registos mais antigos que a data de corte.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct);
}
