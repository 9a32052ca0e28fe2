/*
 * Produces bank-statement quality snapshots over a UTC window, either for one tenant or globally,
 * and both variants return the same snapshot type.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementQualityService
    {
        Task<BankStatementQualitySnapshot> GetTenantSnapshotAsync(
            string tenantId,
            DateTimeOffset fromUtc,
            DateTimeOffset toUtc,
            CancellationToken ct);

        Task<BankStatementQualitySnapshot> GetGlobalSnapshotAsync(
            DateTimeOffset fromUtc,
            DateTimeOffset toUtc,
            CancellationToken ct);
    }
}
