/*
 * Decides whether an invoice may be reprocessed, based on how many reprocess attempts it has had
 * and the hard limit of the tenant's plan. When a processing-credits service is present, attempts
 * past the hard limit can still go ahead by spending reprocess credits. CanReprocessAsync only
 * reads the balance. RegisterReprocessAsync spends the credits and then marks the invoice. The Try
 * methods run the decision first and call the repository only when the limit is not exceeded.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;

namespace PririVel.Application.Invoices;

public sealed class InvoiceReprocessPolicy
{
    private readonly IInvoiceManagementRepository _invoiceRepo;
    private readonly TenantPlanResolver _planResolver;
    private readonly IPlanPolicyProvider _planPolicies;
    /// <summary>
    /// Optional. Without it, the plan's hard limit is final and no credits are ever checked or
    /// consumed.
    /// </summary>
    private readonly ProcessingCreditsService? _processingCredits;

    public InvoiceReprocessPolicy(IInvoiceManagementRepository invoiceRepo,
                                  TenantPlanResolver planResolver,
                                  IPlanPolicyProvider? planPolicies = null,
                                  ProcessingCreditsService? processingCredits = null)
    {
        _invoiceRepo = invoiceRepo;
        _planResolver = planResolver;
        // Falls back to a locally constructed PlanPolicyProvider when no provider is injected.
        _planPolicies = planPolicies ?? new PlanPolicyProvider();
        _processingCredits = processingCredits;
    }

    public async Task<ReprocessDecision> CanReprocessAsync(Guid invoiceId, string tenantId, CancellationToken ct)
        => await CanReprocessAsync(invoiceId, tenantId, null, ct);

    public async Task<ReprocessDecision> CanReprocessAsync(Guid invoiceId, string tenantId, string? userId, CancellationToken ct)
    {
        var currentCount = await _invoiceRepo.GetReprocessCountAsync(invoiceId, tenantId, ct);
        // A missing count, meaning the invoice was not found for the tenant, is reported as
        // HardLimitExceeded.
        if (currentCount is null)
            return new ReprocessDecision(ReprocessDecisionStatus.HardLimitExceeded);

        var nextAttempt = currentCount.Value + 1;
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var policy = _planPolicies.Get(plan);
        var baseDecision = Evaluate(nextAttempt, policy.ReprocessHard);
        if (baseDecision.Status != ReprocessDecisionStatus.HardLimitExceeded || _processingCredits is null)
            return baseDecision;

        // The credit cost is the whole overage, not just one attempt. Example: count 5 and hard
        // limit 3 give attempt 6, which needs 3 credits. If the balance holds at least that many,
        // the answer becomes AllowedButConsumesQuota.
        var creditsNeeded = Math.Max(0, nextAttempt - policy.ReprocessHard);
        if (creditsNeeded <= 0)
            return baseDecision;

        var balance = await _processingCredits.GetAvailableBalanceAsync(tenantId, userId, ct);
        return balance.ReprocessAvailable < creditsNeeded
            ? baseDecision
            : new ReprocessDecision(ReprocessDecisionStatus.AllowedButConsumesQuota);
    }

    /// <summary>
    /// Marks the invoice without any limit check or credit consumption.
    /// </summary>
    public Task RegisterReprocessAsync(Guid invoiceId, CancellationToken ct)
        => _invoiceRepo.MarkForReprocessAsync(invoiceId, ct);

    public async Task<bool> TryReprocessForTenantAsync(Guid invoiceId, string tenantId, CancellationToken ct)
    {
        var decision = await CanReprocessAsync(invoiceId, tenantId, ct);
        // Only HardLimitExceeded stops the call. An AllowedButConsumesQuota decision goes on to
        // the repository call without spending credits here.
        if (decision.Status == ReprocessDecisionStatus.HardLimitExceeded)
            return false;

        return await _invoiceRepo.TryReprocessForTenantAsync(invoiceId, tenantId, ct);
    }

    public async Task<DelegatedReprocessOutcome> TryReprocessFailedForTenantAsync(Guid invoiceId, string tenantId, CancellationToken ct)
    {
        // The count is read here first because CanReprocessAsync maps a missing invoice to
        // HardLimitExceeded. Checking it separately lets a missing invoice come back as NotFound
        // rather than LimitReached.
        var currentCount = await _invoiceRepo.GetReprocessCountAsync(invoiceId, tenantId, ct);
        if (currentCount is null)
            return DelegatedReprocessOutcome.NotFound;

        var decision = await CanReprocessAsync(invoiceId, tenantId, ct);
        if (decision.Status == ReprocessDecisionStatus.HardLimitExceeded)
            return DelegatedReprocessOutcome.LimitReached;

        // A false result from the repository means the document is no longer failed.
        return await _invoiceRepo.TryReprocessFailedForTenantAsync(invoiceId, tenantId, ct)
            ? DelegatedReprocessOutcome.Reprocessed
            : DelegatedReprocessOutcome.NotFailed;
    }

    public async Task RegisterReprocessAsync(Guid invoiceId, string tenantId, string? userId, CancellationToken ct)
    {
        if (_processingCredits is null)
        {
            await _invoiceRepo.MarkForReprocessAsync(invoiceId, ct);
            return;
        }

        // Recomputes the same overage as CanReprocessAsync, and throws if the invoice count is
        // gone.
        var currentCount = await _invoiceRepo.GetReprocessCountAsync(invoiceId, tenantId, ct)
                           ?? throw new InvalidOperationException("Invoice reprocess count was not found.");
        var nextAttempt = currentCount + 1;
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var policy = _planPolicies.Get(plan);
        var creditsNeeded = Math.Max(0, nextAttempt - policy.ReprocessHard);
        // Within the hard limit no credits are spent and the invoice is simply marked.
        if (creditsNeeded > 0)
        {
            var consume = await _processingCredits.TryConsumeAsync(
                tenantId,
                userId,
                ProcessingCreditKind.reprocess,
                creditsNeeded,
                "reprocess_overage",
                referenceId: invoiceId.ToString("D"),
                ct);
            // Credits are consumed before marking, so a failed consume throws and leaves the
            // invoice unmarked.
            if (!consume.Success)
                throw new InvalidOperationException("Insufficient reprocess credits.");
        }

        await _invoiceRepo.MarkForReprocessAsync(invoiceId, ct);
    }

    /// <summary>
    /// Example with hard limit 3: attempts 1 to 3 are Allowed and attempt 4 is HardLimitExceeded.
    /// With a hard limit of 0, even the first attempt exceeds it.
    /// </summary>
    private static ReprocessDecision Evaluate(int nextAttempt, int hard)
    {
        if (nextAttempt <= hard)
            return new ReprocessDecision(ReprocessDecisionStatus.Allowed);

        return new ReprocessDecision(ReprocessDecisionStatus.HardLimitExceeded);
    }
}
