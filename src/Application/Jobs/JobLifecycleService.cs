/*
 * Decides how a claimed job ends once it has run. FinalizeAsync maps the outcome and attempt count
 * to exactly one repository transition: complete, reschedule with a delay from BackoffFor, or
 * fail. Error codes are first passed through JobFailureClassifier.SafeErrorCode. The state it
 * returns is the one that transition was meant to reach, or LeaseLost when the repository did not
 * apply it.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Jobs;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Jobs;

/// <summary>Owns retry timing, final lifecycle decisions and finalisation-outcome handling.</summary>
public sealed class JobLifecycleService
{
    private readonly IBackgroundJobRepository _jobs;
    private readonly BackgroundJobsOptions _options;

    public JobLifecycleService(IBackgroundJobRepository jobs, IOptions<BackgroundJobsOptions> options)
    {
        _jobs = jobs;
        _options = options.Value;
    }

    /// <summary>
    /// Has a floor of 2 seconds, so a LeaseSeconds of 0 or less still yields a 2-second lease.
    /// </summary>
    public TimeSpan Lease => TimeSpan.FromSeconds(Math.Max(2, _options.LeaseSeconds));

    /// <summary>Exponential backoff by attempt number, capped.</summary>
    public TimeSpan BackoffFor(int attempt)
    {
        // Attempts of 1 or less use exponent 0, and the cap of 16 keeps Math.Pow bounded.
        var exponent = Math.Clamp(attempt - 1, 0, 16);
        // With base 5 and max 300: attempt 1 gives 5s, attempt 3 gives 20s, and attempt 10 gives
        // 2560s, which is capped to 300s.
        var seconds = Math.Min(_options.RetryMaxSeconds, _options.RetryBaseSeconds * Math.Pow(2, exponent));
        // Never below 1 second, even if the options produce 0 or a negative value.
        return TimeSpan.FromSeconds(Math.Max(1, seconds));
    }

    /// <summary>
    /// Finalises a claimed job once the worker has stopped owning it.
    ///
    /// A transition that is not applied is reported as
    /// <see cref="JobFinalState.LeaseLost"/>, never as success.
    /// </summary>
    public async Task<JobFinalState> FinalizeAsync(BackgroundJob job, JobExecutionResult result, CancellationToken ct)
    {
        // Every repository transition needs the lease token, so a job without one cannot be
        // finalised.
        var token = job.LeaseToken ?? throw new InvalidOperationException("A claimed job always carries a lease token.");

        // With MaxAttempts 3, a retryable failure on attempt 2 reschedules after BackoffFor(2),
        // and on attempt 3 it fails. The "max_attempts_exceeded" fallback is used only when the
        // result's own code is null or fails the pattern.
        var transition = result.Outcome switch
        {
            JobOutcome.Succeeded
                => await _jobs.CompleteAsync(job.Id, token, result.ResultReference, ct),
            JobOutcome.RetryableFailure when job.AttemptCount < job.MaxAttempts
                => await _jobs.RescheduleAsync(job.Id, token, JobFailureClassifier.SafeErrorCode(result.ErrorCode, "unspecified_error"),
                    BackoffFor(job.AttemptCount), ct),
            var outcome => await _jobs.FailAsync(job.Id, token,
                JobFailureClassifier.SafeErrorCode(result.ErrorCode,
                    outcome == JobOutcome.RetryableFailure ? "max_attempts_exceeded" : "unspecified_error"), ct),
        };

        // Repeats the switch's branch conditions so the reported state matches the transition that
        // was actually attempted.
        var intendedState = result.Outcome is JobOutcome.Succeeded ? JobFinalState.Completed
            : result.Outcome is JobOutcome.RetryableFailure && job.AttemptCount < job.MaxAttempts ? JobFinalState.RetryScheduled
            : JobFinalState.Failed;

        // Any result other than Applied, whatever its value, is reported as LeaseLost.
        return transition != JobTransitionResult.Applied ? JobFinalState.LeaseLost : intendedState;
    }
}
