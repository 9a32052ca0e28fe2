namespace PririVel.Abstractions.Jobs;

/// <summary>
/// Immutable context delivered to a job handler. Contains the job result
/// contract: Progress reporter, LeaseToken, payload version.
/// </summary>
public sealed record JobExecutionContext(
    Guid JobId,
    string TenantId,
    string JobType,
    int PayloadVersion,
    Guid? ContextId,
    string? CreatedByUserId,
    int Attempt,
    int MaxAttempts,
    Guid LeaseToken,
    IJobProgressReporter Progress);
