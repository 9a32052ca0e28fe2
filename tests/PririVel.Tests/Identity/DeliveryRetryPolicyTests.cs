/*
 * Checks RetryPolicyService's delivery schedule: the stored attempt count chooses when the next
 * try happens, and once the count reaches MaxAttempts no retry is scheduled.
 */
using PririVel.Application.Delivery;

namespace PririVel.Tests.Identity;

public class DeliveryRetryPolicyTests
{
    /// <summary>
    /// A negative count is treated like 0, and both wait one minute; 2 attempts wait 15 minutes and
    /// 4 wait 360.
    /// </summary>
    [Theory]
    [InlineData(-1, 1)]
    [InlineData(0, 1)]
    [InlineData(2, 15)]
    [InlineData(4, 360)]
    public void BacksOffByTheStoredAttemptCount(int attempts, int minutes)
    {
        var now = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

        var decision = new RetryPolicyService().Evaluate(attempts, now);

        Assert.True(decision.ShouldRetry);
        Assert.Equal(now.AddMinutes(minutes), decision.NextRetryAt);
    }

    [Fact]
    public void StopsOnceTheScheduleIsUsedUp()
    {
        var policy = new RetryPolicyService();

        var decision = policy.Evaluate(policy.MaxAttempts, DateTimeOffset.UtcNow);

        Assert.False(decision.ShouldRetry);
        Assert.Null(decision.NextRetryAt);
    }
}
