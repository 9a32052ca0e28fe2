using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Per-tenant billing + Stripe link persistence.
///
/// GetBillingAsync/GetSubscriptionStateAsync are tenant-scoped READS shared by the morning view,
/// the reporting gate and the upload/reprocess caps. Writes are own-command, so they never pile
/// into the Dapper parameter-cache pathology.
/// </summary>
public interface ITenantBillingRepository
{
    /// <summary>
    /// All <c>business_profiles</c> billing columns, mapped through <see cref="BillingPlanMapping"/>
    /// (fail-closed). Null when the tenant has no profile row at all.
    /// </summary>
    Task<TenantBillingInfo> GetBillingAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// The pure-read subscription predicate over the SAME columns as the reporting gate, plus
    /// <c>last_write_utc</c> fallback dates and the <c>tenant_feature.active</c> backstop. Two
    /// statements, both base tables, one connection — no parameter resolution, no cache writes.
    /// </summary>
    Task<TenantSubscriptionState> GetSubscriptionStateAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// The Stripe-id subset (platform-admin correction form) — only ids, never secrets.
    /// Null when the tenant has no profile row.
    /// </summary>
    Task<TenantStripeInfo> GetStripeInfoAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Writes <c>business_profiles.stripe_customer_id</c> for the tenant. False when the tenant
    /// has no <c>business_profiles</c> row (WHERE 0 — nothing to write against).
    /// </summary>
    Task<bool> UpsertStripeCustomerAsync(string tenantId, string stripeCustomerId, CancellationToken ct);

    /// <summary>
    /// Full upsert of the Stripe link (analytics setup payment slice): id + status always;
    /// customer/subscription/period-end via empty-string/Nullable-sentinel COALESCE preserve
    /// (the webhook batch shape persisted standalone). Own-command, BEGIN/COMMIT, tag
    /// <c>setup.persist-stripe</c>. False when the tenant has no <c>business_profiles</c> row
    /// (WHERE 0 — onboarding created none).
    /// </summary>
    Task<bool> UpsertStripeSubscriptionAsync(
        string tenantId, string planKey, string status, string stripeCustomerId,
        string stripeSubscriptionId, DateTime? currentPeriodEndUtc, CancellationToken ct);

    /// <summary>
    /// Set the single deferred plan change:
    /// mirror the hook identifiers into pending_plan_key / pending_plan_effective_utc.
    /// plan_key / plan_code / active / subscription_plan / plan are NOT touched — an
    /// applied-at-next-renewal client revision MUST cover every visible/gating read
    /// surface, never partially.
    /// Own-command, BEGIN/COMMIT, tag <c>plan.schedule-pending</c>. False when the
    /// tenant has no <c>business_profiles</c> row (WHERE 0 — nothing recorded locally).
    /// </summary>
    Task<bool> SetPendingPlanAsync(string tenantId, string planKey, DateTime? effectiveUtc, CancellationToken ct);

    /// <summary>
    /// Withdraw the single deferred plan change by clearing both pending columns
    /// (NULL, not the empty NOT NULL default). Idempotent for plan state; false
    /// when no profile row (WHERE 0). own-command, BEGIN/COMMIT,
    /// tag <c>plan.pending-cleared</c>.
    /// </summary>
    Task<bool> ClearPendingPlanAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Stripe-bypassing local plan change, PARITY of the edit/cancel pair:
    /// mirror the new plan identifier into the bare <c>plan</c> COLUMN
    /// (business_profiles.plan — NEVER its plan_code shape), which is what
    /// the operator plan selector reads. Stays LOCAL with plan_pricing_adjust /
    /// tenant_pending_plan_clear (no blocking Stripe dependency).
    /// own-command, BEGIN/COMMIT, tag <c>plan.assign-local</c>.
    /// False when the tenant has no business_profiles row (WHERE 0).
    /// </summary>
    Task<bool> UpsertPlanAsync(string tenantId, string planKey, CancellationToken ct);
}
