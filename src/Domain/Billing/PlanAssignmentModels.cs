namespace PririVel.Domain.Billing;

/// <summary>
/// A plan a platform administrator assigned to a tenant by hand.
/// </summary>
public sealed record PlanManualAssignment(
    string TenantId,
    PlanAudience Audience,
    Guid PlanId,
    string Reason,
    string AssignedByUserId,
    DateTimeOffset AssignedUtc);

/// <summary>
/// One assignment of a plan as the administrator's list shows it; InEffect is false while a live
/// Stripe subscription (firm) or another billed plan (direct) overrides it.
/// </summary>
public sealed record PlanAssignmentView(
    string TenantId,
    string? TenantName,
    string? TenantNif,
    string Reason,
    string AssignedByUserId,
    DateTimeOffset AssignedUtc,
    bool InEffect);

/// <summary>
/// A tenant that may receive a plan; Blocker holds the reason it cannot, when there is one.
/// </summary>
public sealed record PlanTenantCandidate(
    string TenantId,
    string Name,
    string? Nif,
    string? CurrentPlanCode,
    string? Blocker);
