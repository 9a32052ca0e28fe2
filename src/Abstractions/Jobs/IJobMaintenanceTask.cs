/*
 * A named maintenance step whose run returns an integer result.
 */
namespace PririVel.Abstractions.Jobs;

public interface IJobMaintenanceTask
{
    string Name { get; }

    Task<int> RunAsync(CancellationToken cancellationToken);
}
