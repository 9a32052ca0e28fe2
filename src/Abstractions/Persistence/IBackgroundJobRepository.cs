/*
 * Persists the background job queue. A lease owner claims jobs for the capabilities it offers. It
 * then heartbeats the job, reports progress on it and closes it by complete, reschedule, fail or
 * release. Every call after the claim carries both the job id and the lease token from that claim.
 */
using PririVel.Domain.Jobs;

namespace PririVel.Abstractions.Persistence;

public interface IBackgroundJobRepository
{
    Task<BackgroundJob> EnqueueAsync(NewBackgroundJob job, CancellationToken ct);

    Task<ClaimedJob?> TryClaimNextAsync(
        string leaseOwner,
        IReadOnlyCollection<JobCapability> capabilities,
        TimeSpan lease,
        CancellationToken ct);

    /// <summary>
    /// Heartbeat and progress return a bool, and the transitions return a JobTransitionResult, so
    /// the lease holder sees whether each write took effect.
    /// </summary>
    Task<bool> HeartbeatAsync(Guid jobId, Guid leaseToken, TimeSpan lease, CancellationToken ct);

    Task<bool> ReportProgressAsync(Guid jobId, Guid leaseToken, int completed, int total, CancellationToken ct);

    Task<JobTransitionResult> CompleteAsync(Guid jobId, Guid leaseToken, string? resultReference, CancellationToken ct);

    Task<JobTransitionResult> RescheduleAsync(Guid jobId, Guid leaseToken, string errorCode, TimeSpan backoff, CancellationToken ct);

    Task<JobTransitionResult> FailAsync(Guid jobId, Guid leaseToken, string errorCode, CancellationToken ct);

    Task<JobTransitionResult> ReleaseAsync(Guid jobId, Guid leaseToken, CancellationToken ct);

    /// <summary>
    /// Takes no job id or token, so it acts across the queue and returns an integer.
    /// </summary>
    Task<int> FailExhaustedExpiredLeasesAsync(CancellationToken ct);

    Task<BackgroundJob?> GetAsync(Guid jobId, CancellationToken ct);

    Task<JobQueueSnapshot> GetQueueSnapshotAsync(TimeSpan capabilityFreshness, CancellationToken ct);
}
