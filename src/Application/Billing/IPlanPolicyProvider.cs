using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Rights declared by the accounting-plan versions in the catalogue.
/// Entitlement and subscription changes read them back rather than inferring
/// limits from Stripe amounts or names.
/// </summary>
public interface IPlanPolicyProvider
{
    IReadOnlyList<PlanInfo> All { get; }
    /// <summary>
    /// Lookup by plan key; what an unknown key does depends on the implementation.
    /// </summary>
    PlanInfo Get(string key);

    /// <summary>
    /// The rows this host offers for sale. By default every row in
    /// <see cref="All"/>.
    /// </summary>
    IReadOnlyList<PlanInfo> Offered => All;

    /// <summary>
    /// The recurring card price of a plan, monthly or annual.
    /// <see langword="null"/> by default, and when this host doesn't take
    /// cards for its own plans or the plan was declared without a price for
    /// the asked interval.
    /// </summary>
    string? GetStripePriceId(string planKey, bool annual) => null;
}
