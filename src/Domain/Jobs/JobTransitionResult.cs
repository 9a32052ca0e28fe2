/*
 * Reports whether a job state transition was applied or the lease was lost.
 */
namespace PririVel.Domain.Jobs;

public enum JobTransitionResult
{
    Applied,
    LeaseLost,
}
