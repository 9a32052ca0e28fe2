/*
 * Runs a hosted loop that does a maintenance round at most once per interval and then claims and
 * runs one job, sleeping one second when nothing was claimed or an iteration threw. Each job and
 * each maintenance task gets its own DI scope, so scoped repositories and units of work are never
 * shared between them. A job runs under a cancellation source linked to the host's stop token,
 * which the heartbeat loop can also cancel. The heartbeat is cancelled and awaited before the job
 * is finalised. On stop, the capability row kept under this instance's id is removed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Jobs;
using PririVel.Domain.Jobs;

namespace PririVel.Host;

/// <summary>
/// The start's job worker: announces the catalog's capabilities, claims the next job with the
/// lifecycle's lease, keeps the lease with heartbeats, runs the job's processor in its own scope
/// and finalises it; every <see cref="MaintenanceInterval"/> it runs the maintenance tasks and
/// fails exhausted expired leases.
/// </summary>
public sealed class JobWorker(IServiceScopeFactory scopes, IJobProcessorCatalog catalog, ILogger<JobWorker> logger) : BackgroundService
{
    /// <summary>
    /// Pause after an iteration that claimed nothing or threw, so an empty queue or a failing
    /// database is not polled in a tight loop.
    /// </summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Minimum gap between maintenance rounds, counted from the end of the previous round.
    /// </summary>
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Interval handed to the throttled progress reporter of each job this worker runs.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Identity used as claimer, heartbeat owner and capability key; the GUID part keeps two
    /// instances apart even if machine name and process id repeat.
    /// </summary>
    private readonly string _instanceId = $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // MinValue makes the first iteration run maintenance at once, so capabilities are
        // announced before the first claim.
        var nextMaintenance = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (DateTimeOffset.UtcNow >= nextMaintenance)
                {
                    await RunMaintenanceAsync(stoppingToken);
                    // Set after the round, so a slow round pushes the next one later instead of
                    // making rounds overlap.
                    nextMaintenance = DateTimeOffset.UtcNow + MaintenanceInterval;
                }

                // A claimed job loops straight back without delay, so a backlog is drained one job
                // per iteration.
                if (!await RunNextJobAsync(stoppingToken))
                    await Task.Delay(IdleDelay, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by the host stopping ends the loop; any other
                // cancellation falls to the general handler below.
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Job worker iteration failed.");
                // This delay is outside the try, so a stop request during it ends ExecuteAsync
                // with an OperationCanceledException.
                await Task.Delay(IdleDelay, stoppingToken);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels the stopping token and waits for ExecuteAsync to finish, so the
        // capability row is removed after the last claim attempt.
        await base.StopAsync(cancellationToken);
        using var scope = scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IJobWorkerCapabilityRepository>().RemoveAsync(_instanceId, cancellationToken);
    }

    /// <summary>One maintenance round: announces the capabilities, fails exhausted leases, runs each task.</summary>
    public async Task RunMaintenanceAsync(CancellationToken ct)
    {
        using (var scope = scopes.CreateScope())
        {
            // Refreshes this instance's capabilities each round, from the same list
            // RunNextJobAsync claims with.
            await scope.ServiceProvider.GetRequiredService<IJobWorkerCapabilityRepository>().UpsertAsync(_instanceId, catalog.AllCapabilities, ct);
            var failed = await scope.ServiceProvider.GetRequiredService<IBackgroundJobRepository>().FailExhaustedExpiredLeasesAsync(ct);
            if (failed > 0)
                logger.LogWarning("Failed {Count} jobs whose lease expired with no attempts left.", failed);
        }

        // Each task runs in a scope of its own, so one task's failure leaves the next one's
        // connection and unit of work untouched.
        int count;
        // Only the count is taken here; below, each task is resolved again by index in a fresh
        // scope, which relies on registrations enumerating in the same order in every scope.
        using (var scope = scopes.CreateScope())
            count = scope.ServiceProvider.GetServices<IJobMaintenanceTask>().Count();
        for (var i = 0; i < count; i++)
        {
            using var scope = scopes.CreateScope();
            var task = scope.ServiceProvider.GetServices<IJobMaintenanceTask>().ElementAt(i);
            try
            {
                var result = await task.RunAsync(ct);
                if (result > 0)
                    logger.LogInformation("Maintenance task {Task} ran: {Count}.", task.Name, result);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A failing task is logged and the next one still runs; once ct is cancelled the
                // exception is not caught here and propagates to the caller.
                logger.LogError(ex, "Maintenance task {Task} failed.", task.Name);
            }
        }
    }

    /// <summary>Claims and runs one job; false when nothing was available.</summary>
    public async Task<bool> RunNextJobAsync(CancellationToken ct)
    {
        // This scope lives for the whole job: the repository, the lifecycle service and the
        // processor all come from it.
        using var scope = scopes.CreateScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IBackgroundJobRepository>();
        var lifecycle = scope.ServiceProvider.GetRequiredService<JobLifecycleService>();
        // The same lease length is used for the claim, each heartbeat and the heartbeat spacing.
        var lease = lifecycle.Lease;

        // Only job types this catalog can run are offered; null means nothing was claimable.
        var claimed = await jobs.TryClaimNextAsync(_instanceId, catalog.AllCapabilities, lease, ct);
        if (claimed is null)
            return false;

        var job = claimed.Job;
        var token = job.LeaseToken ?? throw new InvalidOperationException("A claimed job always carries a lease token.");
        // Linked to ct so a host stop reaches the processor, and cancellable on its own by the
        // heartbeat or after the run ends.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started without awaiting, so it runs beside the processor; with a 60-second lease it
        // heartbeats every 20 seconds.
        var heartbeat = KeepLeaseAsync(job.Id, token, lease, run);

        JobExecutionResult result;
        var progress = new ThrottledJobProgressReporter(
            (completed, total, c) => jobs.ReportProgressAsync(job.Id, token, completed, total, c), ProgressInterval);
        try
        {
            var processor = catalog.Resolve(scope.ServiceProvider, job.JobType, job.PayloadVersion);
            result = await processor.ExecuteAsync(new JobExecutionContext(job.Id, job.TenantId, job.JobType, job.PayloadVersion,
                job.ContextId, job.CreatedByUserId, job.AttemptCount, job.MaxAttempts, token, progress), run.Token);
            // Writes any progress the throttle held back before the result is finalised.
            await progress.FlushAsync(run.Token);
        }
        catch (Exception ex) when (ex is JobLeaseLostException || (ex is OperationCanceledException && run.IsCancellationRequested))
        {
            // The job is left unfinalised here; expired leases with no attempts left are failed by
            // the maintenance round.
            logger.LogWarning("Job {JobId} stopped: its lease was lost or the worker is stopping.", job.Id);
            await run.CancelAsync();
            // Awaited so no heartbeat is still running when the scope is disposed.
            await heartbeat;
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Job {JobId} ({JobType}) failed.", job.Id, job.JobType);
            // Any other exception is turned into a result and finalised like a normal outcome.
            result = JobFailureClassifier.Classify(ex);
        }

        // The heartbeat is stopped before finalising, so no heartbeat write with this token
        // overlaps the finalisation.
        await run.CancelAsync();
        await heartbeat;
        // Uses ct, not run.Token, because run is already cancelled at this point.
        var state = await lifecycle.FinalizeAsync(job, result, ct);
        logger.LogInformation("Job {JobId} ({JobType}) finished as {State}.", job.Id, job.JobType, state);
        return true;
    }

    /// <summary>Extends the lease every third of its length; cancels the run when it is lost.</summary>
    private async Task KeepLeaseAsync(Guid jobId, Guid token, TimeSpan lease, CancellationTokenSource run)
    {
        try
        {
            while (true)
            {
                // Throws once run is cancelled, which ends this loop through the empty catch
                // below.
                await Task.Delay(lease / 3, run.Token);
                using var scope = scopes.CreateScope();
                // A false heartbeat means the lease is no longer held under this token; cancelling
                // run stops the processor, which RunNextJobAsync treats as a lost lease.
                if (!await scope.ServiceProvider.GetRequiredService<IBackgroundJobRepository>().HeartbeatAsync(jobId, token, lease, run.Token))
                {
                    await run.CancelAsync();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
