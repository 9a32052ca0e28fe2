/*
 * Delivery vocabulary: event name, channels, delivery status and endpoint auth.
 */
namespace PririVel.Domain.Delivery;

public static class DeliveryEventNames
{
    /// <summary>
    /// This is a dotted lower-case event name, and being const it is inlined into callers.
    /// </summary>
    public const string InvoiceReadyForAccounting = "invoice.ready.for.accounting";
}

public enum DeliveryChannel
{
    Webhook = 0,
    Email = 1,
}

public enum DeliveryStatus
{
    Pending = 0,
    Processing = 1,
    Delivered = 2,
    RetryScheduled = 3,
    DeadLetter = 4,
}

public enum AuthType
{
    None = 0,
    Bearer = 1,
}
