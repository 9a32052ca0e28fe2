/*
 * Declares a cutover gate that is evaluated across all tenants for a UTC time window and returns a
 * gate result.
 */
using System.Security.Claims;
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementCutoverGateService
    {
        Task<BankStatementCutoverGateResult> EvaluateGlobalAsync(
            DateTimeOffset fromUtc,
            DateTimeOffset toUtc,
            CancellationToken ct);
    }
}
