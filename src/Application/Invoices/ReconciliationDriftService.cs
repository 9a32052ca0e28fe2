/*
 * Produces the reconciliation drift report for one tenant by delegating to the repository, marking
 * the result as not skipped by a feature flag.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

public sealed class ReconciliationDriftService : IReconciliationDriftService
{
    private readonly IReconciliationDriftRepository _repository;

    public ReconciliationDriftService(IReconciliationDriftRepository repository)
    {
        _repository = repository;
    }

    public async Task<ReconciliationDriftReportResult> BuildReportAsync(string tenantId, CancellationToken ct)
    {
        // Blank or whitespace tenant ids throw instead of returning an empty report.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId is required.");

        // The id is trimmed first, so " t1 " queries as "t1".
        ReconciliationDriftReport report = await _repository.BuildReportAsync(tenantId.Trim(), ct);
        return new ReconciliationDriftReportResult { SkippedByFeatureFlag = false, Report = report };
    }
}
