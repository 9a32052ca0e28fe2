/*
 * Adapts DriveMirrorRelocationService to the maintenance task contract. Each run returns the
 * sweep's count of relocated mirrors, which is 0 when another instance holds the sweep lock.
 */
using PririVel.Abstractions.Jobs;

namespace PririVel.Application.Drive;

/// <summary>Runs one Drive mirror relocation sweep per maintenance tick.</summary>
public sealed class DriveMirrorRelocationMaintenanceTask : IJobMaintenanceTask
{
    private readonly DriveMirrorRelocationService _relocation;

    public DriveMirrorRelocationMaintenanceTask(DriveMirrorRelocationService relocation)
    {
        _relocation = relocation;
    }

    public string Name => "drive_mirror_relocation";

    public Task<int> RunAsync(CancellationToken cancellationToken) => _relocation.SweepAsync(cancellationToken);
}
