/*
 * A job handler pairs its descriptor with an execute method that takes the execution context and
 * returns the job's result.
 */
using PririVel.Domain.Jobs;

namespace PririVel.Abstractions.Jobs;

public interface IJobProcessor
{
    JobProcessorDescriptor Descriptor { get; }

    Task<JobExecutionResult> ExecuteAsync(JobExecutionContext context, CancellationToken cancellationToken);
}
