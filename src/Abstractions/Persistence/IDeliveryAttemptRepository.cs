/*
 * Declares insert-only storage for delivery attempt records.
 */
using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Persistence;

public interface IDeliveryAttemptRepository
{
    Task InsertAsync(DeliveryAttempt attempt, CancellationToken ct);
}
