/*
 * Declares storage of job capabilities per worker instance. Capabilities are upserted or removed
 * by instance id, and availability of a job type and payload version is checked within a freshness
 * window.
 */
using PririVel.Domain.Jobs;

namespace PririVel.Abstractions.Persistence;

public interface IJobWorkerCapabilityRepository
{
    Task UpsertAsync(
        string instanceId,
        IReadOnlyCollection<JobCapability> capabilities,
        CancellationToken ct);

    Task RemoveAsync(string instanceId, CancellationToken ct);

    Task<bool> IsAvailableAsync(
        string jobType,
        int payloadVersion,
        TimeSpan freshness,
        CancellationToken ct);
}
