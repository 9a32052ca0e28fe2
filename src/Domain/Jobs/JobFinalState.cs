/*
 * Names how a job run ended; values follow declaration order from zero.
 */
namespace PririVel.Domain.Jobs;

public enum JobFinalState
{
    Completed,
    RetryScheduled,
    Failed,
    LeaseLost,
}
