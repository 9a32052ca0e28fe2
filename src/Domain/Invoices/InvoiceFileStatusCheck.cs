/*
 * Carries a document's status together with its attempt count, timing, last error and staleness
 * flag for progress checks.
 */
namespace PririVel.Domain.Invoices;

public sealed class InvoiceFileStatusCheck
{
    public Guid? Id { get; set; }
    public InvoiceFileStatus? Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTimeOffset? ProcessingStartedUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsStale { get; set; }
}
