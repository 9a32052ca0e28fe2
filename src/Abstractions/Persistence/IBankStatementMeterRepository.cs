/*
 * Declares firm-level metering storage. It locks a firm, finds its covering period, and reads
 * usage from a period start, optionally excluding one upload and narrowing to a client tenant. It
 * also reads per-client limits and records metered lines per upload.
 */
namespace PririVel.Abstractions.Persistence;

public interface IBankStatementMeterRepository
{
    Task LockFirmAsync(string firmTenantId, CancellationToken ct);
    Task<BankMeterPeriod?> GetCoveringPeriodAsync(string firmTenantId, CancellationToken ct);
    Task<BankMeterUsage> GetUsageAsync(string firmTenantId, DateTime periodStartUtc, Guid? excludeUploadId, CancellationToken ct, string? clientTenantId = null);
    Task<BankClientLimits?> GetClientLimitsAsync(string firmTenantId, string clientTenantId, CancellationToken ct);
    Task<BankMeterAttribution?> GetAttributionAsync(string tenantId, Guid uploadId, CancellationToken ct);
    Task SetMeteredLinesAsync(string tenantId, Guid uploadId, int lines, CancellationToken ct);
}
