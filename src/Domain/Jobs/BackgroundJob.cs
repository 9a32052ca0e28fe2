/*
 * Defines a request to enqueue a background job and the stored job row. The row tracks status,
 * attempts, next retry time, lease ownership, progress, error or result, and timestamps.
 */
using System;

namespace PririVel.Domain.Jobs;

public sealed record NewBackgroundJob(
    string TenantId,
    string JobType,
    int PayloadVersion,
    Guid? ContextId,
    string? CreatedByUserId,
    int MaxAttempts);

public class BackgroundJob
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string JobType { get; set; } = string.Empty;
    public int PayloadVersion { get; set; }
    public Guid? ContextId { get; set; }
    /// <summary>
    /// A new job starts as pending with zero attempts.
    /// </summary>
    public string Status { get; set; } = "pending";
    public int AttemptCount { get; set; }
    public int MaxAttempts { get; set; }
    public DateTimeOffset NextAttemptUtc { get; set; }
    /// <summary>
    /// Lease owner, token and expiry are nullable, so a job can exist without any lease.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public Guid? LeaseToken { get; set; }
    public DateTimeOffset? LeaseExpiresUtc { get; set; }
    public int ProgressCurrent { get; set; }
    public int ProgressTotal { get; set; }
    public string? CreatedByUserId { get; set; }
    public string? ErrorCode { get; set; }
    public string? ResultReference { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
}
