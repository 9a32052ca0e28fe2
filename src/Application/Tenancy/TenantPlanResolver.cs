/*
 * Maps a tenant to an uppercase plan key from its billing record, with FREE as the default when
 * there is no record or no key.
 */
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Tenancy;

public sealed class TenantPlanResolver
{
    private readonly ITenantBillingRepository _repo;

    public TenantPlanResolver(ITenantBillingRepository repo) => _repo = repo;

    public async Task<string> GetPlanAsync(string tenantId, CancellationToken ct)
    {
        var billing = await _repo.GetBillingAsync(tenantId, ct);
        var planKey = billing?.PlanKey;
        return NormalizePlanKey(planKey);
    }

    /// <summary>
    /// Trimming and upper-casing let keys such as " professional " match policy entries keyed in
    /// uppercase.
    /// </summary>
    private static string NormalizePlanKey(string? planKey)
    {
        if (string.IsNullOrWhiteSpace(planKey))
            return "FREE";

        return planKey.Trim().ToUpperInvariant();
    }
}
