/*
 * Final status, attempt count and an optional failure reason after processing.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryProcessResult
{
    public DeliveryStatus FinalStatus { get; set; }
    public int AttemptCount { get; set; }
    public string? FailureReason { get; set; }
}
