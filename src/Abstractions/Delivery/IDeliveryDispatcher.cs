/*
 * Two delivery seams: a dispatcher that says whether it handles a subscription and then delivers a
 * message to it, and a webhook poster that returns the HTTP status with a response snippet.
 */
using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Delivery;

public interface IDeliveryDispatcher
{
    bool CanDispatch(DeliverySubscription subscription);
    Task<DeliveryDispatchResult> DispatchAsync(DeliveryMessage message, DeliverySubscription subscription, CancellationToken ct);
}

public interface IWebhookDispatcher
{
    Task<(int HttpStatus, string ResponseSnippet)> PostAsync(
        string endpointUrl,
        string payload,
        IReadOnlyDictionary<string, string> headers,
        TimeSpan timeout,
        CancellationToken ct);
}
