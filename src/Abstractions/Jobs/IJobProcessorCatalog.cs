/*
 * Lists the processor descriptors and their capabilities. It also resolves the processor for a job
 * type and payload version from a scoped service provider.
 */
using PririVel.Domain.Jobs;

namespace PririVel.Abstractions.Jobs;

public interface IJobProcessorCatalog
{
    IReadOnlyCollection<JobProcessorDescriptor> Descriptors { get; }

    IReadOnlyCollection<JobCapability> AllCapabilities { get; }

    IJobProcessor Resolve(IServiceProvider scopedProvider, string jobType, int payloadVersion);
}
