/*
 * Tests the Drive mirror relocation backoff built with a 60-second base and a 600-second cap. They
 * check the wait computed for a failure count. They also check that a mirror with a pending wait
 * is reported as excluded until the wait has passed, and is forgotten after a success.
 */
using Microsoft.Extensions.Options;
using PririVel.Application.Drive;

namespace PririVel.Tests.Documents;

public class DriveMirrorRelocationBackoffTests
{
    private static DriveMirrorRelocationBackoff Backoff() => new(Microsoft.Extensions.Options.Options.Create(
        new DriveMirrorRelocationOptions { BackoffBaseSeconds = 60, BackoffMaxSeconds = 600 }));

    /// <summary>
    /// The cases fit 60 × 2^(failures − 1), held at 600: 3 failures give 60 × 4 = 240, and 5 would
    /// give 960, which is capped to 600.
    /// </summary>
    [Theory]
    [InlineData(1, 60)]
    [InlineData(3, 240)]
    [InlineData(5, 600)]
    public void TheWaitDoublesPerFailureUpToTheCap(int failures, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), Backoff().DelayFor(failures));
    }

    [Fact]
    public void AFailedMirrorIsLeftOutUntilItsWaitIsOverAndForgottenOnSuccess()
    {
        var backoff = Backoff();
        var mirror = Guid.NewGuid();
        var now = new DateTimeOffset(2024, 3, 1, 12, 0, 0, TimeSpan.Zero);

        // After two failures the wait is 120 seconds from now, so the mirror is still excluded at
        // 119 seconds and no longer excluded at exactly 120.
        backoff.RecordFailure(mirror, now);
        backoff.RecordFailure(mirror, now);

        Assert.Contains(mirror, backoff.Excluded(now.AddSeconds(119)));
        Assert.Empty(backoff.Excluded(now.AddSeconds(120)));

        backoff.RecordFailure(mirror, now);
        backoff.RecordSuccess(mirror);
        Assert.Empty(backoff.Excluded(now));
    }
}
