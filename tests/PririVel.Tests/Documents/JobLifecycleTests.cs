/*
 * Tests JobLifecycleService against a repository proxy that records calls. It covers the retry
 * backoff and lease length taken from options, and which lease-fenced repository transition
 * FinalizeAsync calls for each outcome and attempt count. It also covers how a transition the
 * repository refuses is reported, and how JobFailureClassifier maps exceptions to outcomes and
 * error codes.
 */
using System.Reflection;
using Microsoft.Extensions.Options;
using Npgsql;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Jobs;
using PririVel.Domain.Jobs;
using PririVel.Options;

namespace PririVel.Tests.Documents;

public class JobLifecycleTests
{
    /// <summary>Answers every lease-fenced transition with Result and records the calls.</summary>
    public class FakeJobs : DispatchProxy
    {
        public JobTransitionResult Result { get; set; } = JobTransitionResult.Applied;
        public List<(string Method, object?[] Args)> Calls { get; } = [];

        /// <summary>
        /// Every intercepted method gets back a Task&lt;JobTransitionResult&gt;, so this fake can
        /// only stand in for repository methods with that return type. Each call's method name and
        /// arguments are kept for the assertions.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Calls.Add((targetMethod!.Name, args!));
            return Task.FromResult(Result);
        }
    }

    private static (JobLifecycleService Service, FakeJobs Jobs) Create(JobTransitionResult result = JobTransitionResult.Applied)
    {
        // DispatchProxy.Create returns the interface type, but the object is a generated subclass
        // of FakeJobs, so the cast through object reaches Result and Calls.
        var proxy = DispatchProxy.Create<IBackgroundJobRepository, FakeJobs>();
        var fake = (FakeJobs)(object)proxy;
        fake.Result = result;
        // LeaseSeconds of 0 is below the lease floor, which TheLeaseHasAFloor expects to be raised
        // to 2 seconds.
        var options = Microsoft.Extensions.Options.Options.Create(new BackgroundJobsOptions { RetryBaseSeconds = 5, RetryMaxSeconds = 300, LeaseSeconds = 0 });
        return (new JobLifecycleService(proxy, options), fake);
    }

    private static BackgroundJob Job(int attempt) => new() { Id = Guid.NewGuid(), AttemptCount = attempt, MaxAttempts = 3, LeaseToken = Guid.NewGuid() };

    /// <summary>
    /// The cases fit 5 × 2^(attempt − 1), capped at 300: attempt 3 gives 5 × 4 = 20, and attempt 8
    /// would give 640, which is held at 300.
    /// </summary>
    [Theory]
    [InlineData(1, 5)]
    [InlineData(3, 20)]
    [InlineData(8, 300)]
    public void RetriesBackOffExponentiallyUpToTheCap(int attempt, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), Create().Service.BackoffFor(attempt));
    }

    [Fact]
    public void TheLeaseHasAFloor()
    {
        Assert.Equal(TimeSpan.FromSeconds(2), Create().Service.Lease);
    }

    /// <summary>
    /// With MaxAttempts 3, a retryable failure on attempt 2 is rescheduled after 5 × 2 = 10
    /// seconds. On attempt 3 the attempts are used up, so the job fails with its own code. A
    /// permanent failure with a code like Not A Safe Code is failed as unspecified_error instead.
    /// </summary>
    [Theory]
    [InlineData(JobOutcome.Succeeded, 1, null, "CompleteAsync", JobFinalState.Completed)]
    [InlineData(JobOutcome.RetryableFailure, 2, "storage_unavailable", "RescheduleAsync", JobFinalState.RetryScheduled)]
    [InlineData(JobOutcome.RetryableFailure, 3, "storage_unavailable", "FailAsync", JobFinalState.Failed)]
    [InlineData(JobOutcome.PermanentFailure, 1, "Not A Safe Code", "FailAsync", JobFinalState.Failed)]
    public async Task FinalizeTakesTheTransitionTheOutcomeAndAttemptsCallFor(
        JobOutcome outcome, int attempt, string? code, string transition, JobFinalState state)
    {
        var (service, jobs) = Create();

        var final = await service.FinalizeAsync(Job(attempt), new JobExecutionResult(outcome, code), CancellationToken.None);

        Assert.Equal(state, final);
        var call = Assert.Single(jobs.Calls);
        Assert.Equal(transition, call.Method);
        // The third and fourth arguments of the reschedule call are the error code and the delay.
        if (transition == "RescheduleAsync")
            Assert.Equal(new object?[] { "storage_unavailable", TimeSpan.FromSeconds(10) }, call.Args[2..4]);
        if (transition == "FailAsync")
            Assert.Equal(attempt == 3 ? "storage_unavailable" : "unspecified_error", call.Args[2]);
    }

    [Fact]
    public async Task ATransitionThatIsNotAppliedIsALostLease()
    {
        // The repository answers LeaseLost here, and even a successful run then finishes as
        // JobFinalState.LeaseLost instead of Completed.
        var (service, _) = Create(JobTransitionResult.LeaseLost);

        var final = await service.FinalizeAsync(Job(1), new JobExecutionResult(JobOutcome.Succeeded), CancellationToken.None);

        Assert.Equal(JobFinalState.LeaseLost, final);
    }

    /// <summary>
    /// Timeouts map to database_unavailable and IO errors to storage_unavailable, both retryable.
    /// NpgsqlException gets the same retryable unexpected_error as a plain Exception. Argument and
    /// invalid-operation errors are permanent, each with its own code.
    /// </summary>
    public static TheoryData<Exception, JobOutcome, string> Failures => new()
    {
        { new TimeoutException(), JobOutcome.RetryableFailure, "database_unavailable" },
        { new NpgsqlException("down"), JobOutcome.RetryableFailure, "unexpected_error" },
        { new IOException(), JobOutcome.RetryableFailure, "storage_unavailable" },
        { new ArgumentException(), JobOutcome.PermanentFailure, "invalid_job_context" },
        { new InvalidOperationException(), JobOutcome.PermanentFailure, "invalid_job_state" },
        { new Exception(), JobOutcome.RetryableFailure, "unexpected_error" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void FailuresAreClassifiedByExceptionType(Exception ex, JobOutcome outcome, string code)
    {
        Assert.Equal(new JobExecutionResult(outcome, code), JobFailureClassifier.Classify(ex));
    }
}
