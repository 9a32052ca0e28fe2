/*
 * Holds the outcome of one dispatch (success, status, body or error, duration); ConsumeAttempt
 * starts as true unless a caller clears it.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryDispatchResult
{
    public bool Success { get; set; }
    public int? StatusCode { get; set; }
    public string? ResponseBody { get; set; }
    public string? ErrorMessage { get; set; }
    public int DurationMs { get; set; }
    public bool ConsumeAttempt { get; set; } = true;
}
