/*
 * Represents one event queued for delivery to a company: event and entity, JSON payload text ("{}"
 * by default), an idempotency key, status, attempt count and next retry time, plus creation,
 * delivery, first-success and replay markers.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryMessage
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid EntityId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string Payload { get; set; } = "{}";
    public string IdempotencyKey { get; set; } = string.Empty;
    public DeliveryStatus Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTimeOffset? NextRetryAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public DateTimeOffset? FirstSuccessAt { get; set; }
    public bool ReplayUsed { get; set; }
    public DateTimeOffset? ReplayUsedAt { get; set; }
    public string? ReplayRequestedByUserId { get; set; }
}
