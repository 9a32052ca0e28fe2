/*
 * Counts one tenant's active rows in bank_movement_invoice_allocations, and the distinct document
 * lines behind them, in a single Dapper query. The query runs on the caller's unit-of-work
 * connection and transaction, and the report is then stamped with the generation time.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed class ReconciliationDriftRepository : IReconciliationDriftRepository
{
    private readonly IUnitOfWork _uow;

    public ReconciliationDriftRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<ReconciliationDriftReport> BuildReportAsync(string tenantId, CancellationToken ct)
    {
        // n2n keeps the tenant's active allocation rows, and n2n_movements collapses them to
        // distinct document lines. A line with three active allocations adds 3 to
        // N2NActiveAllocations but only 1 to N2NMovementsWithoutLegacy.
        string sql = @"WITH n2n AS (
    SELECT tenant_id, document_line_id, invoice_file_id
    FROM bank_movement_invoice_allocations
    WHERE tenant_id = @TenantId
      AND status = 'active'
),
n2n_movements AS (
    SELECT DISTINCT tenant_id, document_line_id
    FROM n2n
)
SELECT
    @TenantId AS TenantId,
    0::int AS LegacyActiveMatches,
    (SELECT COUNT(*)::int FROM n2n) AS N2NActiveAllocations,
    0::int AS LegacyWithoutExactN2N,
    (SELECT COUNT(*)::int FROM n2n) AS N2NWithoutLegacy,
    0::int AS LegacyMovementsWithoutN2N,
    (SELECT COUNT(*)::int FROM n2n_movements) AS N2NMovementsWithoutLegacy;";

        ReconciliationDriftReport result = await _uow.Connection.QuerySingleAsync<ReconciliationDriftReport>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));

        // The timestamp comes from the application clock after the query returns, not from the
        // database.
        result.GeneratedUtc = DateTimeOffset.UtcNow;
        return result;
    }
}
