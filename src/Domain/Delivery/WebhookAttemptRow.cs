/*
 * Flat view of one delivery attempt for display, carrying the endpoint URL, HTTP status, success
 * flag, duration, error and whether a manual replay triggered it.
 */
namespace PririVel.Domain.Delivery;

/// <summary>Linha de tentativa de entrega para exibição operacional (dashboard).</summary>
public sealed class WebhookAttemptRow
{
    public Guid AttemptId { get; set; }
    public Guid MessageId { get; set; }
    public int AttemptNumber { get; set; }
    public string? EndpointUrl { get; set; }
    public int? HttpStatusCode { get; set; }
    public bool Success { get; set; }
    public int DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public bool IsManualReplay { get; set; }
}
