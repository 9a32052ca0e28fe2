/*
 * Records one usage snapshot for a tenant, document, operation and attempt number, asynchronously
 * and cancellably.
 */
using PririVel.Domain.Metering;

namespace PririVel.Application.Metering;

public interface IGeminiUsageRecorder
{
    Task RecordAsync(
        string tenantId,
        Guid documentId,
        string operation,
        int attemptNumber,
        GeminiUsageSnapshot usage,
        CancellationToken ct);
}
