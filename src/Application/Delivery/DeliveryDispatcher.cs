/*
 * Sends one delivery message and builds a result whose DurationMs is measured from the start of
 * the call. The email branch sends the HTML-encoded event name and payload to the subscription's
 * resolved address. Every other channel gets a webhook POST, with a bearer header when configured,
 * and only a 2xx status counts as success.
 */
using System.Diagnostics;
using System.Net;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Delivery;
using PririVel.Domain.Delivery;

namespace PririVel.Application.Delivery;

/// <summary>
/// The dispatcher of <see cref="DeliveryService"/>: sends a message to the channel its
/// subscription resolves to, an HTTP POST of the stored payload through
/// <see cref="IWebhookDispatcher"/> or an e-mail through <see cref="IEmailSender"/>.
/// </summary>
public sealed class DeliveryDispatcher : IDeliveryDispatcher
{
    /// <summary>
    /// Fixed timeout applied to every webhook POST, whatever the subscription.
    /// </summary>
    private static readonly TimeSpan WebhookTimeout = TimeSpan.FromSeconds(10);

    private readonly IWebhookDispatcher _webhooks;
    private readonly IEmailSender _emailSender;

    public DeliveryDispatcher(IWebhookDispatcher webhooks, IEmailSender emailSender)
    {
        _webhooks = webhooks;
        _emailSender = emailSender;
    }

    /// <summary>
    /// Accepts every subscription; the channel choice happens entirely inside DispatchAsync.
    /// </summary>
    public bool CanDispatch(DeliverySubscription subscription) => true;

    public async Task<DeliveryDispatchResult> DispatchAsync(DeliveryMessage message, DeliverySubscription subscription, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        if (subscription.ResolveChannel() == DeliveryChannel.Email)
        {
            // Both parts are HTML-encoded, so markup in the payload shows as text inside the pre
            // block instead of rendering.
            var body = $"<p>{WebUtility.HtmlEncode(message.EventName)}</p>\n<pre>{WebUtility.HtmlEncode(message.Payload)}</pre>";
            await _emailSender.SendAsync(subscription.ResolveEmailTo(), message.EventName, body, ct);
            // Success is reported whenever SendAsync returns; an exception from the sender
            // propagates instead of becoming a failed result.
            return new DeliveryDispatchResult { Success = true, DurationMs = (int)sw.ElapsedMilliseconds };
        }

        var headers = new Dictionary<string, string>();
        // The header is added only for Bearer auth with a non-blank value.
        if (subscription.AuthType == AuthType.Bearer && !string.IsNullOrWhiteSpace(subscription.AuthValue))
            headers["Authorization"] = "Bearer " + subscription.AuthValue;

        var (status, snippet) = await _webhooks.PostAsync(subscription.EndpointUrl, message.Payload, headers, WebhookTimeout, ct);
        // A status such as 404 gives Success false and ErrorMessage "HTTP 404", and the response
        // snippet is kept.
        return new DeliveryDispatchResult
        {
            Success = status is >= 200 and <= 299,
            StatusCode = status,
            ResponseBody = snippet,
            ErrorMessage = status is >= 200 and <= 299 ? null : $"HTTP {status}",
            DurationMs = (int)sw.ElapsedMilliseconds,
        };
    }
}
