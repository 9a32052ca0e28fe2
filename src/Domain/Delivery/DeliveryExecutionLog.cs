/*
 * Holds one log line from a delivery worker instance; Level starts as "Information" and the text
 * fields start empty, not null.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliveryExecutionLog
{
    public Guid Id { get; set; }

    public string WorkerInstance { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string Level { get; set; } = "Information";

    public DateTimeOffset CreatedAt { get; set; }
}
