/*
 * Reads a tenant's accounting history over a UTC window: document arrivals, request history and
 * processing flow. All three queries take the same tenant and from/to bounds, so one period can be
 * fetched consistently.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

public interface IAccountingClientHistoryRepository
{
    Task<IReadOnlyList<AccountingDocumentArrivals>> ListDocumentArrivalsAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct);

    /// <summary>
    /// Returns one aggregate for the window rather than a list.
    /// </summary>
    Task<AccountingRequestHistory> GetRequestHistoryAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct);

    Task<IReadOnlyList<AccountingProcessingFlow>> ListProcessingFlowAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct);
}
