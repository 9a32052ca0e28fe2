using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Contract for the general delivery queue (<c>delivery_messages</c>).
/// </summary>
public interface IDeliveryRepository
{
    /// <summary>
    /// Enqueues a delivery message. Returns <c>null</c> if an identical <c>EventKey</c>
    /// already exists.
    /// </summary>
    Task<Guid?> EnqueueAsync(DeliveryMessage message, CancellationToken ct);

    /// <summary>
    /// Locks a batch of pending messages for processing, preventing concurrent pickup.
    /// </summary>
    Task<IReadOnlyList<DeliveryMessage>> LockPendingBatchAsync(
        DateTimeOffset now,
        int batchSize,
        CancellationToken ct);

    /// <summary>
    /// The attempt count is stored with each state change so the retry schedule and dead-letter
    /// limit can be derived from it.
    /// </summary>
    Task MarkDeliveredAsync(Guid messageId, int attemptCount, CancellationToken ct);

    /// <summary>
    /// The message returns to pending and is picked up again only once the given time has passed.
    /// </summary>
    Task ScheduleRetryAsync(
        Guid messageId,
        int attemptCount,
        DateTimeOffset nextRetryAt,
        CancellationToken ct);

    /// <summary>
    /// Terminal state: the message is not retried after this.
    /// </summary>
    Task MarkDeadLetterAsync(
        Guid messageId,
        int attemptCount,
        string reason,
        string? lastError,
        CancellationToken ct);

    /// <summary>
    /// Recovers messages stuck in processing since before <paramref name="processingBefore"/>
    /// by rescheduling them. Returns the count of recovered messages.
    /// </summary>
    Task<int> RecoverStuckProcessingAsync(
        DateTimeOffset processingBefore,
        DateTimeOffset nextRetryAt,
        CancellationToken ct);
}
