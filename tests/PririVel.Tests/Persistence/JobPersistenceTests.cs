/*
 * Takes the background job queue through its lease lifecycle against the shared database: enqueue,
 * register worker capabilities, claim with a lease token, send heartbeat and progress, then
 * complete, reschedule or release. Every transition after a claim passes the lease token. Once a
 * job has completed, a later Fail with the same token returns LeaseLost and does not change it.
 */
using PririVel.Domain.Jobs;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>The job queue and the worker capability registry.</summary>
public sealed class JobPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// A second enqueue with the same arguments returns the existing job. The claim raises the
    /// attempt count from 0 to 1, progress 2 of 5 survives completion, and removing the only worker
    /// for the type makes it unavailable.
    /// </summary>
    [Fact]
    public async Task EnqueueClaimProgressAndComplete()
    {
        var jobs = new BackgroundJobRepository(Uow);
        var type = NewId("job");
        var context = Guid.NewGuid();

        var job = await jobs.EnqueueAsync(new NewBackgroundJob(NewId("tenant"), type, 1, context, null, 3), Ct);
        Assert.Equal(("pending", 0), (job.Status, job.AttemptCount));
        Assert.Equal(job.Id, (await jobs.EnqueueAsync(new NewBackgroundJob(job.TenantId, type, 1, context, null, 3), Ct)).Id);

        await jobs.UpsertAsync("worker-" + type, [new JobCapability(type, 1)], Ct);
        Assert.True(await jobs.IsAvailableAsync(type, 1, TimeSpan.FromMinutes(5), Ct));
        var claimed = (await jobs.TryClaimNextAsync("worker-" + type, [new JobCapability(type, 1)], TimeSpan.FromMinutes(1), Ct))!;
        Assert.Equal((job.Id, 1, false), (claimed.Job.Id, claimed.Job.AttemptCount, claimed.RecoveredExpiredLease));
        var token = claimed.Job.LeaseToken!.Value;

        Assert.True(await jobs.HeartbeatAsync(job.Id, token, TimeSpan.FromMinutes(1), Ct));
        Assert.True(await jobs.ReportProgressAsync(job.Id, token, 2, 5, Ct));
        Assert.Equal(1, (await jobs.GetQueueSnapshotAsync(TimeSpan.FromMinutes(5), Ct)).ProcessingByType[type]);
        Assert.Equal(JobTransitionResult.Applied, await jobs.CompleteAsync(job.Id, token, "ref", Ct));
        Assert.Equal(JobTransitionResult.LeaseLost, await jobs.FailAsync(job.Id, token, "late", Ct));

        var done = (await jobs.GetAsync(job.Id, Ct))!;
        Assert.Equal(("completed", "ref", 2, 5), (done.Status, done.ResultReference, done.ProgressCurrent, done.ProgressTotal));
        await jobs.RemoveAsync("worker-" + type, Ct);
        Assert.False(await jobs.IsAvailableAsync(type, 1, TimeSpan.FromMinutes(5), Ct));
    }

    /// <summary>
    /// Rescheduling an hour ahead hides the job from claims until next_attempt_utc is pulled back
    /// to now. Releasing the second claim returns the job to pending with an attempt count of 1
    /// after two claims.
    /// </summary>
    [Fact]
    public async Task RescheduledJobWaitsAndReleasedJobIsClaimable()
    {
        var jobs = new BackgroundJobRepository(Uow);
        var type = NewId("job");
        var capability = new[] { new JobCapability(type, 2) };
        var job = await jobs.EnqueueAsync(new NewBackgroundJob(NewId("tenant"), type, 2, null, "user", 3), Ct);

        var first = (await jobs.TryClaimNextAsync("w", capability, TimeSpan.FromMinutes(1), Ct))!;
        Assert.Equal(JobTransitionResult.Applied, await jobs.RescheduleAsync(job.Id, first.Job.LeaseToken!.Value, "retry", TimeSpan.FromHours(1), Ct));
        Assert.Null(await jobs.TryClaimNextAsync("w", capability, TimeSpan.FromMinutes(1), Ct));

        await Exec("update background_jobs set next_attempt_utc = now() where id = @Id", new { job.Id });
        var second = (await jobs.TryClaimNextAsync("w", capability, TimeSpan.FromMinutes(1), Ct))!;
        Assert.Equal(JobTransitionResult.Applied, await jobs.ReleaseAsync(job.Id, second.Job.LeaseToken!.Value, Ct));
        Assert.Equal((1, "pending"), ((await jobs.GetAsync(job.Id, Ct))!.AttemptCount, (await jobs.GetAsync(job.Id, Ct))!.Status));
    }
}
