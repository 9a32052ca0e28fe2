using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;

namespace PririVel.Application.Delivery;

/// <summary>
/// The delivery outbox's worker: returns to the queue the messages that a stopped worker left in
/// processing, then claims the due messages and processes each (its retry and backoff are the
/// delivery service's).
/// </summary>
public sealed class DeliveryOutboxTask : IJobMaintenanceTask
{
    private const int BatchSize = 50;
    private static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RecoveryBackoff = TimeSpan.FromMinutes(1);

    private readonly IDeliveryService _delivery;
    private readonly ILogger<DeliveryOutboxTask>? _logger;

    public DeliveryOutboxTask(IDeliveryService delivery, ILogger<DeliveryOutboxTask>? logger = null)
    {
        _delivery = delivery;
        _logger = logger;
    }

    public string Name => "delivery_outbox";

    /// <summary>Returns how many messages were recovered or processed.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var count = await _delivery.RecoverStuckMessagesAsync(now - StuckAfter, now + RecoveryBackoff, cancellationToken);
        foreach (var message in await _delivery.LockPendingMessagesAsync(now, BatchSize, cancellationToken))
        {
            try
            {
                await _delivery.ProcessMessageAsync(message, cancellationToken);
                count++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The message stays in processing until a later run recovers it.
                _logger?.LogWarning(ex, "Delivery message failed. Message={MessageId}", message.Id);
            }
        }

        return count;
    }
}
