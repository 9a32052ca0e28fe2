/*
 * Holds one drive reprocess job for a tenant, a user and a year and month, with its status and
 * five integer counters; the summary class repeats those fields and adds optional names, timing,
 * last error and record timestamps.
 */
namespace PririVel.Domain.Invoices;

public sealed class InvoiceDriveReprocessJob
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Year and Month are plain integers with no range check, so nothing here rejects a month of 0
    /// or 13.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public InvoiceDriveReprocessJobStatus Status { get; set; }
    public int FoundTotal { get; set; }
    public int NewCandidates { get; set; }
    public int ProcessedOk { get; set; }
    public int ProcessedFail { get; set; }
    public int SkippedTerminal { get; set; }
}

/// <summary>
/// Repeats the job's fields rather than wrapping a job, so a field added to one class must be added
/// to the other by hand.
/// </summary>
public sealed class InvoiceDriveReprocessJobSummary
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string? TenantName { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? UserEmail { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public InvoiceDriveReprocessJobStatus Status { get; set; }
    public int FoundTotal { get; set; }
    public int NewCandidates { get; set; }
    public int ProcessedOk { get; set; }
    public int ProcessedFail { get; set; }
    public int SkippedTerminal { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
