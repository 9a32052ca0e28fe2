using System.Linq;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Read-only assembly of the Settings → Billing view; nothing here writes.
/// </summary>
public sealed class BillingOverviewService
{
    private readonly TenantPlanResolver _plans;
    private readonly TenantQuotaService _quota;
    private readonly IPlanPolicyProvider _catalog;
    private readonly ProcessingCreditsService _credits;

    public BillingOverviewService(
        TenantPlanResolver plans,
        TenantQuotaService quota,
        IPlanPolicyProvider catalog,
        ProcessingCreditsService credits)
    {
        _plans = plans;
        _quota = quota;
        _catalog = catalog;
        _credits = credits;
    }

    public async Task<BillingOverview> GetAsync(string tenantId, string userId, CancellationToken ct)
    {
        // Plan, usage and credits are fetched one after another, so the three values are not read
        // as one snapshot.
        string planKey = await _plans.GetPlanAsync(tenantId, ct);
        QuotaEvaluationResult usage = await _quota.CheckInvoiceIngestionAsync(tenantId, userId, invoiceCount: 0, ct);
        ProcessingCreditBalance credits = await _credits.GetAvailableBalanceAsync(tenantId, userId, ct);
        return new BillingOverview
        {
            CurrentPlan = planKey,
            InvoiceUsage = usage,
            IngestionCredits = credits.IngestionAvailable,
            ReprocessCredits = credits.ReprocessAvailable,
            // The catalog choice list plus the tenant's current plan when it was
            // since grandfathered, so the UI can name what they hold without
            // offering it back to them. The policy snapshot resolves a stored
            // key even when the plan source is unreadable.
            Plans = _catalog.Offered
                .Concat(_catalog.All.Where(p =>
                    string.Equals(p.Key, planKey, StringComparison.OrdinalIgnoreCase)
                    && !_catalog.Offered.Any(o => o.Key == p.Key)))
                .ToArray(),
        };
    }
}

/// <summary>What a tenant sees on Settings → Billing.</summary>
public sealed class BillingOverview
{
    public string CurrentPlan { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an allowed, zero-usage result so a newly built overview is never null for the
    /// view.
    /// </summary>
    public QuotaEvaluationResult InvoiceUsage { get; set; } = new(QuotaEvaluationStatus.Allowed, 0, 0, 0, string.Empty);

    /// <summary>Invoice capacity left to draw, pooled across the tenant.</summary>
    public int IngestionCredits { get; set; }

    /// <summary>Reprocess credits left to draw.</summary>
    public int ReprocessCredits { get; set; }

    /// <summary>
    /// Every plan worth offering — by design this excludes custom plans and hides,
    /// but a tenant whose plan was later archived or hidden would otherwise have
    /// no name, limits or pricing shown for what they hold.
    /// </summary>
    public IReadOnlyList<PlanInfo> Plans { get; set; } = Array.Empty<PlanInfo>();
}
