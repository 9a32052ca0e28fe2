using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// At most one active assignment per tenant: GetAsync, UpsertAsync and DeleteAsync are all keyed by
/// tenant alone.
/// </summary>
public interface IPlanAssignmentRepository
{
    /// <summary>Active assignment for a tenant, null when none exists (the
    /// caller projects language/currency defaults — the view defaults
    /// UX-VETOED G, never stored).</summary>
    Task<PlanManualAssignment> GetAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Stored display data should come from GetCandidateAsync at commit time, not from caller
    /// input, so the row never carries a caller-supplied name or email.
    /// </summary>
    Task UpsertAsync(PlanManualAssignment assignment, CancellationToken ct);

    /// <summary>Remove the active assignment; false when none existed.</summary>
    Task<bool> DeleteAsync(string tenantId, CancellationToken ct);

    /// <summary>Display rows for the assignments of one plan (admin direct
    /// list). Hydrated against tenants/tenant_feature/tenant_identity.</summary>
    Task<IReadOnlyList<PlanAssignmentView>> ListByPlanAsync(Guid planId, CancellationToken ct);

    /// <summary>Active assignments count for the firm list "modo" filter and
    /// the plan list counters (for accounting firms this coincides with the
    /// operator M:N membership; for clients this is the direct subscribers).</summary>
    Task<int> CountByPlanAsync(Guid planId, CancellationToken ct);

    /// <summary>Candidate search for the assignment modals: tenants NOT
    /// already holding an active assignment, relationship-filtered to the
    /// audience (accounting firms / business clients), optional case-
    /// insensitive name/email term, bounded by take.</summary>
    Task<IReadOnlyList<PlanTenantCandidate>> SearchTenantsAsync(
        PlanAudience audience, string term, int take, CancellationToken ct);

    /// <summary>Re-reads one candidate's display data at commit time so an
    /// assignment row never carries a caller-supplied name/email (the
    /// tenant_identity name→legal_name→id fallback; case-preserving email).
    /// Null when the tenant is unknown or fails the audience membership
    /// filter. Through this boundary the administrator names an accounting
    /// firm and a business client indistinguishably — no cross-context
    /// convenience is granted to assign an operator to a client tenant.</summary>
    Task<PlanTenantCandidate> GetCandidateAsync(
        PlanAudience audience, string tenantId, CancellationToken ct);
}
