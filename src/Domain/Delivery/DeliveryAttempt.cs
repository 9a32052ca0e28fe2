/*
 * Records one delivery try for a message: its number, the HTTP status and body or the error, the
 * duration, the payload sent and, for manual replays, who asked, when, and the endpoint used.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryAttempt
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public int AttemptNumber { get; set; }
    public int? ResponseStatusCode { get; set; }
    public string? ResponseBody { get; set; }
    public string? ErrorMessage { get; set; }
    public int DurationMs { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string RequestPayload { get; set; } = "{}";
    /// <summary>True para tentativas disparadas por replay manual; false para tentativas automáticas do job.</summary>
    public bool IsManualReplay { get; set; }
    public string? ReplayRequestedByUserId { get; set; }
    public DateTimeOffset? ReplayRequestedAt { get; set; }
    public string? EndpointUrl { get; set; }
}
