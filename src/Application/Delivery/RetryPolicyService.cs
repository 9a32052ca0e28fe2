/*
 * Turns a message's stored attempt count into the next retry time. The count indexes a fixed
 * backoff table: counts 0 to 4 wait 1 minute, 5 minutes, 15 minutes, 1 hour and 6 hours, and a
 * count of 5 or more stops retrying.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.Delivery;

namespace PririVel.Application.Delivery;

public sealed class RetryPolicyService : IRetryPolicyService
{
    private static readonly TimeSpan[] BackoffSchedule =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6)
    ];

    public int MaxAttempts => BackoffSchedule.Length;

    public DeliveryRetryDecision Evaluate(int currentAttemptCount, DateTimeOffset now)
    {
        // Negative counts are treated as zero, so they retry after one minute.
        if (currentAttemptCount < 0)
        {
            currentAttemptCount = 0;
        }

        if (currentAttemptCount >= MaxAttempts)
        {
            return new DeliveryRetryDecision
            {
                ShouldRetry = false,
                NextRetryAt = null
            };
        }

        var delay = BackoffSchedule[currentAttemptCount];
        return new DeliveryRetryDecision
        {
            ShouldRetry = true,
            NextRetryAt = now.Add(delay)
        };
    }
}
