/*
 * Answers upload rate-limit queries without limiting: both constructors keep none of their
 * arguments, and every evaluation grants the full requested batch.
 */
using PririVel.Application.Tenancy;

namespace PririVel.Application.Invoices;

public sealed class RateLimitService
{
    /// <summary>
    /// Forwards to the main constructor with a null policy provider; the cast selects that
    /// overload.
    /// </summary>
    public RateLimitService(
        TenantPlanResolver planResolver,
        Func<DateTimeOffset>? utcNowProvider)
        : this(planResolver, (Billing.IPlanPolicyProvider?)null, utcNowProvider)
    {
    }

    public RateLimitService(
        TenantPlanResolver planResolver, // Mantido por compatibilidade de DI/testes existentes.
        Billing.IPlanPolicyProvider? planPolicies = null,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
    }

    /// <summary>
    /// Returns (requestedBatch, 0, false) for any tenant and batch size.
    /// </summary>
    public Task<(int AllowedBatch, int RetryAfterSeconds, bool WasLimited)> EvaluateUploadAsync(
        string tenantId,
        int requestedBatch,
        CancellationToken ct)
        => Task.FromResult((requestedBatch, 0, false));
}
