/*
 * Resolves billing plans and Stripe price ids by key, from either the configured options or a plan
 * snapshot taken from the catalog cache. Both sources pass through Build, which drops blank keys,
 * keeps one entry per case-insensitive key, clamps limits into consistent ranges and picks a
 * fallback plan. The configuration state is built once in the constructor. The database state is
 * rebuilt lazily under a lock whenever the cache hands out a different snapshot object, and reused
 * while it hands out the same one.
 */
using PririVel.Domain.Billing;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Billing;

public sealed class PlanPolicyProvider : IPlanPolicyProvider
{
    private readonly PlanCatalogCache? _cache;
    private readonly State   _configuration;
    private readonly object  _gate = new();
    /// <summary>
    /// The snapshot instance that _database was built from; it is compared by reference, so a new
    /// snapshot object with equal contents still causes a rebuild.
    /// </summary>
    private DirectPlanSnapshot? _builtFrom;
    private State?             _database;

    public PlanPolicyProvider(IOptions<BillingPlansOptions> options, PlanCatalogCache? cache = null)
        : this(options.Value, cache) { }

    internal PlanPolicyProvider() : this(BillingPlansOptions.CreateDefault(), null) { }

    private PlanPolicyProvider(BillingPlansOptions options, PlanCatalogCache? cache)
    {
        _cache = cache;
        // A null or empty plan list is replaced by the defaults.
        var configured = options.Plans is { Count: > 0 }
            ? options.Plans
            : BillingPlansOptions.CreateDefault().Plans;

        // A null offered set makes every configured plan offered.
        _configuration = Build(configured, offeredKeys: null);
    }

    public IReadOnlyList<PlanInfo> All       => Current.Plans;
    public IReadOnlyList<PlanInfo> Offered   => Current.Offered;

    public PlanInfo Get(string key)
        => Current.ByKey.TryGetValue(NormalizeKey(key), out var info) ? info : Current.Fallback;

    public string? GetStripePriceId(string planKey, bool annual)
    {
        // Reads the raw option rather than PlanInfo, because only the option carries the Stripe
        // prices.
        if (!Current.OptionsByKey.TryGetValue(NormalizeKey(planKey), out var option))
            return null;

        var priceId = annual ? option.StripePrices.Annual : option.StripePrices.Monthly;
        // A blank price id is reported as null, the same as an unknown plan.
        return string.IsNullOrWhiteSpace(priceId) ? null : priceId;
    }

    private State Current
    {
        get
        {
            var snapshot = _cache?.Direct;
            // Without a cache, snapshot or snapshot plans, the configuration state is used.
            if (snapshot is not { HasPlans: true })
                return _configuration;

            // Lock-free fast path while the cache still returns the snapshot already built.
            if (ReferenceEquals(snapshot, _builtFrom) && _database is { } current)
                return current;

            lock (_gate)
            {
                // Rechecked under the lock so that threads racing on the same new snapshot build
                // it only once.
                if (!ReferenceEquals(snapshot, _builtFrom) || _database is null)
                {
                    _database  = Build(snapshot.Plans, snapshot.OfferedKeys);
                    _builtFrom = snapshot;
                }
                return _database;
            }
        }
    }

    private static State Build(
        IReadOnlyList<BillingPlanOption> source, IReadOnlySet<string>? offeredKeys)
    {
        // First one wins: a later duplicate must not be able to rewrite an earlier entry.
        var deduped = source
            .Where(p => !string.IsNullOrWhiteSpace(p.Key))
            .GroupBy(p => NormalizeKey(p.Key), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToArray();

        if (deduped.Length is 0)
            deduped = BillingPlansOptions.CreateDefault().Plans.ToArray();

        var normalized = deduped.Select(Normalize).ToArray();

        // Both maps use the upper-case lookup key; byKey holds clamped PlanInfo values and opt
        // holds the unclamped options.
        var byKey = normalized.ToDictionary(p => NormalizeKey(p.Key), p => p, StringComparer.OrdinalIgnoreCase);
        var opt = deduped.ToDictionary(p => NormalizeKey(p.Key), p => p, StringComparer.OrdinalIgnoreCase);

        // Offered keys are matched against the trimmed lower-case plan key, using the set's own
        // comparer.
        var offered = offeredKeys is null
            ? normalized
            : normalized.Where(p => offeredKeys.Contains(p.Key)).ToArray();

        // A plan keyed "free" is preferred; otherwise the first surviving plan becomes the
        // fallback.
        var fallback = normalized.FirstOrDefault(p => string.Equals(p.Key, "free", StringComparison.OrdinalIgnoreCase))
                       ?? normalized[0];

        return new State(normalized, offered, byKey, opt, fallback);
    }

    /// <summary>
    /// Soft limits are clamped into 0..hard, and a negative hard limit becomes 0. For example,
    /// InvoiceHard -5 with InvoiceSoft 10 gives hard 0 and soft 0, while UserHard 0 with UserSoft 3
    /// gives 1 and 1.
    /// </summary>
    private static PlanInfo Normalize(BillingPlanOption p)
    {
        var inHard    = Math.Max(p.InvoiceHard, 0);
        var inSoft    = Math.Clamp(p.InvoiceSoft, 0, inHard);
        var reHard    = Math.Max(p.ReprocessHard, 0);
        var reSoft    = Math.Clamp(p.ReprocessSoft, 0, reHard);

        var us        = Math.Max(p.UserHard, 1);
        var usSoft    = Math.Clamp(p.UserSoft, 0, us);

        return new PlanInfo(
            Key: p.Key.Trim().ToLowerInvariant(),
            Label: p.Label,
            PriceEur: Math.Max(p.PriceEur, 0),
            InvoiceSoft: inSoft,
            InvoiceHard: inHard,
            ReprocessSoft: reSoft,
            ReprocessHard: reHard,
            UserSoft: usSoft,
            UserHard: us,
            MaxTenants: Math.Max(p.MaxTenants, 1),
            BankStatementImportsPerDay: Math.Max(p.BankStatementImportsPerDay, 0),
            BankStatementLinesPerImport: Math.Max(p.BankStatementLinesPerImport, 0),
            Notes: p.Notes);
    }

    /// <summary>
    /// Produces upper-case lookup keys, unlike PlanInfo.Key, which is stored in lower case.
    /// </summary>
    private static string NormalizeKey(string key)
        => string.IsNullOrWhiteSpace(key) ? "FREE" : key.Trim().ToUpperInvariant();

    private sealed record State(
        IReadOnlyList<PlanInfo> Plans,
        IReadOnlyList<PlanInfo> Offered,
        IReadOnlyDictionary<string, PlanInfo> ByKey,
        IReadOnlyDictionary<string, BillingPlanOption> OptionsByKey,
        PlanInfo Fallback);
}
