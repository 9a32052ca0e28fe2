/*
 * Declares company-scoped storage for delivery subscriptions, with create, update and delete, plus
 * listings by company and by company and event name.
 */
using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Persistence;

public interface IDeliverySubscriptionRepository
{
    /// <summary>
    /// Returns all active subscriptions for a company interested in a specific event type.
    /// </summary>
    Task<IReadOnlyList<DeliverySubscription>> ListActiveByCompanyAndEventAsync(
        Guid companyId,
        string eventName,
        CancellationToken ct);

    Task<IReadOnlyList<DeliverySubscription>> ListByCompanyAsync(Guid companyId, CancellationToken ct);

    /// <summary>
    /// Lookup and delete take the company id alongside the subscription id, so callers must know
    /// which company owns the subscription.
    /// </summary>
    Task<DeliverySubscription?> GetByIdAsync(Guid id, Guid companyId, CancellationToken ct);

    Task CreateAsync(DeliverySubscription subscription, CancellationToken ct);

    Task UpdateAsync(DeliverySubscription subscription, CancellationToken ct);

    Task DeleteAsync(Guid id, Guid companyId, CancellationToken ct);
}
