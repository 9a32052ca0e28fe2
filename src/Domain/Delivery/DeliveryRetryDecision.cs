/*
 * Whether to retry, with an optional time for the next try.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryRetryDecision
{
    public bool ShouldRetry { get; set; }
    public DateTimeOffset? NextRetryAt { get; set; }
}
