/*
 * Immutable records naming the job types and payload versions a processor supports.
 */
using System.Collections.Generic;

namespace PririVel.Domain.Jobs;

public sealed record JobProcessorDescriptor(string JobType, IReadOnlySet<int> SupportedPayloadVersions);

public sealed record JobCapability(string JobType, int PayloadVersion);
