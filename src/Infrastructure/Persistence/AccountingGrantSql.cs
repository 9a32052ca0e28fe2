namespace PririVel.Infrastructure.Persistence;

// Shared predicates for the grant-pool ledger (migration 074), kept here
// so they cannot drift apart.
// `Spendable` matches the partial active partition index — neither
// the claim, the expiry sweep, nor the spend model may recompute pool membership
// or activity differently.
// `Remaining` is the single definition of a grant's unconsumed balance, shared
// by the expiry forfeit and the spend model.
// `g` is the caller's alias for accounting_subscription_grants and the caller must
// keep that alias too, since `Spendable` references it unqualified.
internal static class AccountingGrantSql
{
    /// <summary>
    /// Start is inclusive and end exclusive: with start T and end T+30 days, a grant matches from T
    /// up to but not including T+30 days. Pooled grants never match.
    /// </summary>
    public const string Spendable = "g.ingestion_pooled = false"
                                    + " and g.period_start_utc <= now() and g.period_end_utc > now()";

    /// <summary>
    /// Credits minus summed consumption, with coalesce turning no rows into 0. 100 credits with no
    /// use gives 100; with uses of 30 and 20 it gives 50. Nothing here floors the result at zero.
    /// </summary>
    public const string Remaining = "(g.ingestion_credits"
                                    + " - coalesce((select sum(c.quantity) from accounting_processing_consumptions c"
                                    + " where c.grant_id = g.id), 0))";
}
