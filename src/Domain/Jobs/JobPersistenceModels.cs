/*
 * Queue store types: a claimed job flagged when it came from an expired lease, per-type queue
 * counts, and an exception signalling that this execution lost the lease.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Jobs;

public sealed record ClaimedJob(BackgroundJob Job, bool RecoveredExpiredLease);

public sealed record JobQueueSnapshot(
    IReadOnlyDictionary<string, int> PendingByType,
    IReadOnlyDictionary<string, int> ProcessingByType,
    IReadOnlyDictionary<string, int> FailedByType,
    int PendingWithoutCapableWorker);

public sealed class JobLeaseLostException : Exception
{
    public JobLeaseLostException()
        : base("The job lease is no longer owned by this execution.")
    {
    }
}
