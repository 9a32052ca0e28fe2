using PririVel.Domain.Billing;
using PririVel.Options;

namespace PririVel.Application.Billing;

/// <summary>
/// One coherent reading of the accounting plan catalogue.
///
/// Built once from a single list of plans, so a grant set and a credit quota
/// shown beside it can never come from two different catalogues.
///
/// Looks a plan up by <c>plan.code</c>.
/// </summary>
public sealed class PlanCatalogSnapshot
{
    /// <summary>
    /// Rows of one snapshot keyed by their version id, found without scanning
    /// the list.
    /// </summary>
    private readonly Dictionary<Guid, (PlanWithVersions Plan, PlanVersionRecord Version)> _versions = new();

    private readonly IReadOnlyList<PlanWithVersions> _plans;

    public PlanCatalogSnapshot(IReadOnlyList<PlanWithVersions> plans)
    {
        _plans = plans;
        foreach (var plan in plans)
        {
            foreach (var version in plan.Versions)
                _versions[version.Id] = (plan, version);
        }
    }

    public static readonly PlanCatalogSnapshot Empty = new(Array.Empty<PlanWithVersions>());

    /// <summary>
    /// True when this snapshot has catalogue rows.
    /// </summary>
    public bool HasPlans => _plans.Count > 0;

    /// <summary>
    /// Every loaded plan row.
    /// </summary>
    public IReadOnlyList<PlanWithVersions> Plans => _plans;

    /// <summary>
    /// Matching trims the code and ignores case; a null or blank code finds nothing.
    /// </summary>
    public PlanWithVersions? FindPlan(string? code) =>
        string.IsNullOrWhiteSpace(code)
            ? null
            : _plans.FirstOrDefault(p =>
                string.Equals(p.Plan.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The option a given version declared, whatever is current now.
    ///
    /// Returns null for a version this snapshot does not carry or one that
    /// has been archived.
    /// </summary>
    public AccountingSubscriptionPlanOption? FindVersion(Guid versionId) =>
        _versions.TryGetValue(versionId, out var hit) && hit.Version.Status != PlanVersionStatus.Archived
            ? ToOption(hit.Plan, hit.Version)
            : null;

    /// <summary>
    /// The current option of the plan with the given id, or null when the
    /// plan is absent or has no current version.
    /// </summary>
    public AccountingSubscriptionPlanOption? FindCurrentById(Guid planId)
    {
        var plan = _plans.FirstOrDefault(p => p.Plan.Id == planId);
        // Unlike FindCurrent, this ignores whether the plan is active.
        return plan is not null && plan.Current is { } v ? ToOption(plan, v) : null;
    }

    /// <summary>The CURRENT option of the named plan — what new work gets.</summary>
    public AccountingSubscriptionPlanOption? FindCurrent(string? code) =>
        FindPlan(code) is { Plan.Status: PlanStatus.Active } p && p.Current is { } current
            ? ToOption(p, current)
            : null;

    /// <summary>
    /// The option in force for a piece of work.
    ///
    /// <paramref name="pinnedVersionId"/> is the version the work was admitted
    /// under; it is used when it belongs to the named plan and is not archived.
    /// Otherwise, or when it is null, the plan's current version applies.
    /// </summary>
    public AccountingSubscriptionPlanOption? FindGoverning(string? code, Guid? pinnedVersionId)
    {
        var plan = FindPlan(code);
        if (plan is null)
            return null;

        // A pinned version from another plan or an archived one is ignored, and the current
        // version applies instead.
        if (pinnedVersionId is { } id && _versions.TryGetValue(id, out var pinned)
            && pinned.Plan.Plan.Id == plan.Plan.Id && pinned.Version.Status != PlanVersionStatus.Archived)
        {
            return ToOption(pinned.Plan, pinned.Version);
        }

        return plan.Current is { } current ? ToOption(plan, current) : null;
    }

    /// <summary>
    /// Every non-archived option a provider price resolves to, monthly or
    /// annual. A shared price may back more than one declared plan.
    /// </summary>
    public IReadOnlyList<AccountingSubscriptionPlanOption> FindByPriceId(string? priceId)
    {
        if (string.IsNullOrWhiteSpace(priceId))
            return Array.Empty<AccountingSubscriptionPlanOption>();

        // Matches either the monthly or the annual price, compared by exact ordinal value.
        return _plans.SelectMany(plan => plan.Versions
                .Where(v => v.Status != PlanVersionStatus.Archived
                    && (string.Equals(v.StripePriceId, priceId, StringComparison.Ordinal)
                        || string.Equals(v.StripePriceIdAnnual, priceId, StringComparison.Ordinal)))
                .Select(v => ToOption(plan, v)))
            .ToList();
    }

    /// <summary>
    /// The current offerings a given tenant can buy.
    /// </summary>
    public IReadOnlyList<AccountingSubscriptionPlanOption> PurchasableFor(string? tenantId) =>
        _plans
            .Where(p => p.Plan.Status == PlanStatus.Active && IsOfferedTo(p, tenantId))
            .Select(p => p.Current is { } current ? ToOption(p, current) : null)
            .Where(o => o is not null && o.IsPurchasable)
            .Select(o => o!)
            .ToList();

    /// <summary>
    /// Non-public plans reach only tenants listed by exact, case-sensitive id; a null tenant sees
    /// public plans only.
    /// </summary>
    public static bool IsOfferedTo(PlanWithVersions plan, string? tenantId) =>
        plan.Plan.Visibility == PlanVisibility.Public
        || (tenantId is not null
            && plan.EligibleTenantIds.Contains(tenantId, StringComparer.Ordinal));

    public static AccountingSubscriptionPlanOption ToOption(PlanWithVersions plan, PlanVersionRecord version) =>
        new()
        {
            Key = plan.Plan.Code,
            Label = plan.Plan.Name,
            Description = plan.Plan.Description,
            StripePriceId = version.StripePriceId ?? string.Empty,

            MonthlyIngestionCredits = version.Limit("monthly_ingestion_credits") ?? 0,
            MonthlyReprocessCredits = version.Limit("monthly_reprocess_credits") ?? 0,

            MaxActiveClients = version.Limit("max_active_clients"),
            MaxInternalUsers = version.Limit("max_internal_users"),
            MaxClientUsers = version.Limit("max_client_users"),

            MonthlyBankImports = version.Limit("monthly_bank_imports"),
            MonthlyBankLines = version.Limit("monthly_bank_lines"),

            PriceAmount = version.PriceAmount,
            Currency = version.Currency,

            VersionId = version.Id,
            Version = version.Version,
        };
}
