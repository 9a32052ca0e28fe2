using PririVel.Abstractions.Persistence;
using PririVel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Billing;

/// <summary>Reads the versioned plan table and serves snapshots from the shared cache (ADR 025).</summary>
public sealed class AccountingSubscriptionPlanCatalog
{
    private readonly IOptions<AccountingSubscriptionPlansOptions> _options;
    private readonly IPlanCatalogRepository? _repository;
    private readonly PlanCatalogCache? _cache;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ILogger<AccountingSubscriptionPlanCatalog>? _logger;

    public AccountingSubscriptionPlanCatalog(
        IOptions<AccountingSubscriptionPlansOptions> options,
        IPlanCatalogRepository? repository = null,
        PlanCatalogCache? cache = null,
        Func<DateTimeOffset>? utcNow = null,
        ILogger<AccountingSubscriptionPlanCatalog>? logger = null)
    {
        _options = options;
        _repository = repository;
        _cache = cache;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    /// <summary>configuration until a plan version has been published, database after.</summary>
    public string Source => Snapshot.HasPlans ? "database" : "configuration";

    /// <summary>
    /// Falls back to the empty snapshot when no cache is wired, which keeps every lookup on
    /// settings.
    /// </summary>
    private PlanCatalogSnapshot Snapshot => _cache?.Snapshot ?? PlanCatalogSnapshot.Empty;

    /// <summary>Refreshes the cached snapshot once its TTL lapses (single-flight through the cache gate).</summary>
    public async Task EnsureFreshAsync(CancellationToken ct)
    {
        // Without a repository or cache there is nothing to refresh, so plans keep coming from
        // settings; a fresh cache also skips the gate entirely.
        if (_repository is null || _cache is null || _cache.IsFresh(_utcNow()))
        {
            return;
        }

        await _cache.Gate.WaitAsync(ct);
        try
        {
            // Checked again under the gate because another caller may have refreshed while this
            // one waited, so only one refresh runs per lapse.
            if (_cache.IsFresh(_utcNow()))
            {
                return;
            }

            await PlanCatalogRefresher.RefreshAsync(_repository, _cache, _utcNow(), _logger, ct);
        }
        finally
        {
            // Released in finally so a failed or cancelled refresh cannot leave every later caller
            // blocked on the gate.
            _cache.Gate.Release();
        }
    }

    /// <summary>Forces the next read to re-sync from the database (operator plan publish, tests).</summary>
    public void Invalidate() => _cache?.Invalidate();

    public IReadOnlyList<AccountingSubscriptionPlanOption> Purchasable => PurchasableFor(null);

    public IReadOnlyList<AccountingSubscriptionPlanOption> PurchasableFor(string? accountingTenantId)
    {
        if (Snapshot.HasPlans)
        {
            return Snapshot.PurchasableFor(accountingTenantId);
        }

        // Settings may list a key more than once; keys are trimmed and compared
        // case-insensitively, and the first entry wins, so "Pro" and " pro" yield one plan.
        return _options.Value.Plans
            .Where(static plan => plan.IsPurchasable)
            .GroupBy(static plan => plan.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .ToList();
    }

    /// <summary>A purchasable plan by key, without a tenant's version pin.</summary>
    public AccountingSubscriptionPlanOption? FindByKey(string key) => FindPurchasable(key, null);

    /// <summary>A purchasable plan by key, honouring the tenant's version pin.</summary>
    public AccountingSubscriptionPlanOption? FindPurchasable(string key, string? accountingTenantId) =>
        string.IsNullOrWhiteSpace(key)
            ? null
            : PurchasableFor(accountingTenantId)
                .FirstOrDefault(plan => string.Equals(plan.Key.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the published table can supply the free plan; before that this is always null.
    /// </summary>
    public AccountingSubscriptionPlanOption? FindFree() =>
        Snapshot.HasPlans
            ? Snapshot.FindCurrent("firm-free")
            : null;

    /// <summary>The current plan version with the given id, once plans have been published.</summary>
    public AccountingSubscriptionPlanOption? FindPlanById(Guid planId) =>
        Snapshot.HasPlans
            ? Snapshot.FindCurrentById(planId)
            : null;

    /// <summary>The exact version a tenant is governed by: the recorded version if one governed this tenant, otherwise the current version (ADR 025).</summary>
    public async Task<AccountingSubscriptionPlanOption?> GetGoverningAsync(string accountingTenantId, string planKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(planKey))
        {
            return null;
        }

        await EnsureFreshAsync(ct);
        if (Snapshot.HasPlans)
        {
            // With a published table the tenant's pin is looked up first; a null pin leaves the
            // choice of version to the snapshot.
            var pinnedVersionId = _repository is null ? null : await _repository.GetPinAsync(accountingTenantId, ct);
            return Snapshot.FindGoverning(planKey, pinnedVersionId);
        }

        // Before publish there are no versions or pins, so any settings plan with the key is
        // returned, purchasable or not.
        return _options.Value.Plans
            .FirstOrDefault(plan => string.Equals(plan.Key.Trim(), planKey.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Plan priced at a price id, resolved against its own subscription; configuration still holds the only copy until the first publish.</summary>
    public AccountingSubscriptionPlanOption? ResolveInvoicePlan(string priceId, Guid? pinnedVersionId)
    {
        if (string.IsNullOrWhiteSpace(priceId))
        {
            return null;
        }

        if (!Snapshot.HasPlans)
        {
            // Price ids match exactly and case-sensitively, and only purchasable settings plans
            // are considered.
            return _options.Value.Plans
                .Where(static plan => plan.IsPurchasable)
                .FirstOrDefault(plan => string.Equals(plan.StripePriceId, priceId, StringComparison.Ordinal));
        }

        var versions = Snapshot.FindByPriceId(priceId);
        // A price id shared by versions of different plan keys is ambiguous, so nothing is
        // returned rather than guessing; an unknown price id also gives a count of zero and
        // returns null.
        if (versions.Select(static c => c.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            return null;
        }

        // Preference order: the pinned version, then the key's current version, then the highest
        // version number among those carrying this price.
        return versions.FirstOrDefault(c => c.VersionId == pinnedVersionId)
            ?? versions.FirstOrDefault(c => c.VersionId == Snapshot.FindCurrent(c.Key)?.VersionId)
            ?? versions.OrderByDescending(c => c.Version).First();
    }

    /// <summary>
    /// Resolves without a pin, so the current or newest version wins.
    /// </summary>
    public AccountingSubscriptionPlanOption? FindByPriceId(string priceId) =>
        ResolveInvoicePlan(priceId, null);

    /// <summary>The plan version a tenant is pinned to, if the operator pinned one.</summary>
    public async Task<Guid?> GetPinAsync(string accountingTenantId, CancellationToken ct) =>
        _repository is null || !Snapshot.HasPlans
            ? null
            : await _repository.GetPinAsync(accountingTenantId, ct);
}
