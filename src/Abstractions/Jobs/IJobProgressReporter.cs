/*
 * Reports a job's progress as a completed count out of a total.
 */
namespace PririVel.Abstractions.Jobs;

public interface IJobProgressReporter
{
    Task ReportAsync(int completed, int total, CancellationToken cancellationToken);
}
