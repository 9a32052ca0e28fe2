/*
 * Classifies a job attempt's result as success, retryable failure, or permanent failure.
 */
namespace PririVel.Domain.Jobs;

public enum JobOutcome
{
    Succeeded,
    RetryableFailure,
    PermanentFailure,
}
