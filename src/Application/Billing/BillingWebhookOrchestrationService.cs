/*
 * Turns a parsed Stripe checkout-completed event into a billing grant. It dispatches on the
 * payload's operation to either a plan subscription change or one of three package credit grants.
 * Each branch checks its own inputs and returns an ignored result on bad data, then passes a grant
 * delegate to the shared ExecuteAsync. ExecuteAsync first records the receipt in the fulfillment
 * store outside the unit of work, and stops early if the session is already fulfilled or in
 * review. For accounting-sponsored tenants it moves the session to review without granting.
 * Otherwise it re-reads the fulfillment inside the unit of work, runs the grant, and marks the
 * session fulfilled before the single commit.
 */
using System.Text.Json;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>
/// Status is handled or ignored in this service. Handled messages carry the tenant and session ids
/// for tracing.
/// </summary>
public sealed record BillingWebhookHandleResult(BillingWebhookHandleStatus Status, string Message);

/// <summary>
/// SubscriptionStatus is normalized through MapStripeStatus before it is stored.
/// CurrentPeriodEndUtc is required only when a plan downgrade is deferred.
/// </summary>
public sealed record BillingCheckoutCompletedInput(
    BillingCheckoutCompletedPayload Payload,
    string StripeEventId,
    string SubscriptionStatus,
    DateTime? CurrentPeriodEndUtc);

/// <summary>
/// Orquesta el origen comercial recibido desde Stripe. El contexto de tenant no
/// fija la titularidad de una compra directa, pero sí decide si la recepción puede
/// ejecutar de inmediato o debe parar en revisión antes de materializar el grant.
/// </summary>
public sealed class BillingWebhookOrchestrationService
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantBillingRepository _billingRepo;
    private readonly ProcessingCreditsService _processingCreditsService;
    private readonly UserCapacityCreditsService _userCapacityCreditsService;
    private readonly TenantCreationCreditsService _tenantCreationCreditsService;
    private readonly IBillingCheckoutFulfillmentRepository _fulfillmentRepo;
    private readonly IPlanPolicyProvider _planPolicies;
    private readonly CompanyExperienceContextResolver _experienceContext;

    public BillingWebhookOrchestrationService(
        IUnitOfWork uow,
        ITenantBillingRepository billingRepo,
        ProcessingCreditsService processingCreditsService,
        UserCapacityCreditsService userCapacityCreditsService,
        TenantCreationCreditsService tenantCreationCreditsService,
        IBillingCheckoutFulfillmentRepository fulfillmentRepo,
        IPlanPolicyProvider planPolicies,
        CompanyExperienceContextResolver experienceContext)
    {
        _uow = uow;
        _billingRepo = billingRepo;
        _processingCreditsService = processingCreditsService;
        _userCapacityCreditsService = userCapacityCreditsService;
        _tenantCreationCreditsService = tenantCreationCreditsService;
        _fulfillmentRepo = fulfillmentRepo;
        _planPolicies = planPolicies;
        _experienceContext = experienceContext;
    }

    /// <summary>
    /// Events without a non-blank tenant id or session id are ignored before anything is persisted.
    /// The operation is trimmed and lower-cased before routing, and the tenant id is passed on
    /// trimmed. A null or unrecognized operation falls through to the plan path, which then
    /// requires a valid planKey.
    /// </summary>
    public async Task<BillingWebhookHandleResult> HandleCheckoutCompletedAsync(
        BillingCheckoutCompletedInput input,
        CancellationToken ct)
    {
        var payload = input.Payload;
        var tenantId = payload.TenantId?.Trim();

        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(payload.SessionId))
        {
            return Ignored("checkout.session.completed ignored: missing tenantId or Stripe session id.");
        }

        return payload.Operation?.Trim().ToLowerInvariant() switch
        {
            "processing_package_purchase" => await ProcessingAsync(input, tenantId, ct),
            "user_capacity_package_purchase" => await UserCapacityAsync(input, tenantId, ct),
            "tenant_creation_package_purchase" => await TenantCreationAsync(input, tenantId, ct),
            _ => await PlanAsync(input, tenantId, ct)
        };
    }

    private async Task<BillingWebhookHandleResult> PlanAsync(
        BillingCheckoutCompletedInput input,
        string tenantId,
        CancellationToken ct)
    {
        var planKey = input.Payload.PlanKey;

        // The plan key must match a configured plan policy ignoring case. Otherwise the event is
        // ignored and no fulfillment record is created.
        if (string.IsNullOrWhiteSpace(planKey) ||
            !_planPolicies.All.Any(p => string.Equals(p.Key, planKey, StringComparison.OrdinalIgnoreCase)))
        {
            return Ignored($"checkout.session.completed ignored: invalid planKey. TenantId={tenantId}");
        }

        return await ExecuteAsync(
            input,
            tenantId,
            "plan_checkout",
            packageId: null,
            targetType: "tenant",
            targetUserId: null,
            grant: async () =>
            {
                var current = await _billingRepo.GetSubscriptionStateAsync(tenantId, ct);
                // A past-due subscription leaves plan state untouched. The closure still returns
                // normally, so ExecuteAsync marks the session fulfilled without any plan change.
                if (IsPastDue(current))
                {
                    return;
                }

                // Choosing a cheaper plan while the subscription counts as active is stored as a
                // pending plan at the period end instead of being applied now. For example, going
                // from a 49 EUR plan to a 29 EUR plan is deferred. With no current state,
                // IsSubscriptionActive is false, so the direct upsert runs.
                if (IsDowngrade(current?.PlanKey, planKey) && IsSubscriptionActive(current))
                {
                    // Throwing here makes ExecuteAsync roll back, so the fulfillment is not marked
                    // fulfilled and the exception reaches the caller.
                    if (!input.CurrentPeriodEndUtc.HasValue)
                    {
                        throw new InvalidOperationException("Pending downgrade requires currentPeriodEndUtc.");
                    }

                    await _billingRepo.SetPendingPlanAsync(
                        tenantId,
                        planKey.ToUpperInvariant(),
                        input.CurrentPeriodEndUtc,
                        ct);
                    return;
                }

                // Plan keys are stored upper-cased whatever casing the metadata used. The status
                // stored is the mapped Stripe status, with unknown values becoming inactive.
                await _billingRepo.UpsertStripeSubscriptionAsync(
                    tenantId,
                    planKey.ToUpperInvariant(),
                    MapStripeStatus(input.SubscriptionStatus),
                    input.Payload.CustomerId,
                    input.Payload.SubscriptionId,
                    input.CurrentPeriodEndUtc,
                    ct);
            },
            ct);
    }

    private async Task<BillingWebhookHandleResult> ProcessingAsync(
        BillingCheckoutCompletedInput input,
        string tenantId,
        CancellationToken ct)
    {
        // The package id is recorded in canonical GUID form, so metadata that differs only in
        // letter case or braces is recorded identically.
        if (!Guid.TryParse(input.Payload.PackageId, out var packageId))
        {
            return Ignored("processing_package_purchase ignored: invalid package id.");
        }

        var target = NormalizeTargetType(input.Payload.TargetType);
        // A user target additionally needs a non-blank TargetUserId. A tenant target records a
        // null user on the fulfillment.
        if (target is null || (target == "user" && string.IsNullOrWhiteSpace(input.Payload.TargetUserId)))
        {
            return Ignored("processing_package_purchase ignored: invalid target.");
        }

        return await ExecuteAsync(
            input,
            tenantId,
            "processing_package_purchase",
            packageId.ToString(),
            target,
            target == "user" ? input.Payload.TargetUserId : null,
            () => _processingCreditsService.GrantFromPackageAsync(
                packageId,
                tenantId,
                input.Payload.TargetUserId,
                target == "user" ? ProcessingCreditTargetType.user : ProcessingCreditTargetType.tenant,
                ProcessingCreditSource.purchase,
                input.Payload.RequestedByUserId,
                externalReference: $"stripe-session:{input.Payload.SessionId}",
                ct: ct),
            ct);
    }

    private async Task<BillingWebhookHandleResult> UserCapacityAsync(
        BillingCheckoutCompletedInput input,
        string tenantId,
        CancellationToken ct)
    {
        // Same GUID check as for processing packages. The target is always the tenant, and the
        // session id is again the external reference.
        if (!Guid.TryParse(input.Payload.PackageId, out var packageId))
        {
            return Ignored("user_capacity_package_purchase ignored: invalid package id.");
        }

        return await ExecuteAsync(
            input,
            tenantId,
            "user_capacity_package_purchase",
            packageId.ToString(),
            "tenant",
            targetUserId: null,
            () => _userCapacityCreditsService.GrantFromPackageAsync(
                packageId,
                tenantId,
                UserCapacityCreditSource.purchase,
                input.Payload.RequestedByUserId,
                externalReference: $"stripe-session:{input.Payload.SessionId}",
                ct: ct),
            ct);
    }

    private async Task<BillingWebhookHandleResult> TenantCreationAsync(
        BillingCheckoutCompletedInput input,
        string tenantId,
        CancellationToken ct)
    {
        // Same GUID check and tenant-only target as for user capacity packages, but the grant goes
        // to tenant-creation credits.
        if (!Guid.TryParse(input.Payload.PackageId, out var packageId))
        {
            return Ignored("tenant_creation_package_purchase ignored: invalid package id.");
        }

        return await ExecuteAsync(
            input,
            tenantId,
            "tenant_creation_package_purchase",
            packageId.ToString(),
            "tenant",
            targetUserId: null,
            () => _tenantCreationCreditsService.GrantFromPackageAsync(
                packageId,
                tenantId,
                TenantCreationCreditSource.purchase,
                input.Payload.RequestedByUserId,
                externalReference: $"stripe-session:{input.Payload.SessionId}",
                ct: ct),
            ct);
    }

    /// <summary>
    /// Keyed by session id so that redelivered events converge on one fulfillment record. The order
    /// is: register receipt, return early on a terminal status, divert to review for
    /// accounting-sponsored tenants, or grant and mark fulfilled. The grant is invoked between
    /// Begin and Commit, after the fulfillment re-read and before MarkFulfilledAsync.
    /// </summary>
    private async Task<BillingWebhookHandleResult> ExecuteAsync(
        BillingCheckoutCompletedInput input,
        string tenantId,
        string operation,
        string? packageId,
        string targetType,
        string? targetUserId,
        Func<Task> grant,
        CancellationToken ct)
    {
        var sessionId = input.Payload.SessionId;

        // La recepción validada se persiste fuera de la unit-of-work concedora.
        // Así queda trazada aunque el contexto actual exija revisión.
        var registration = await _fulfillmentRepo.TryRegisterReceivedAsync(
            sessionId,
            operation,
            input.StripeEventId,
            tenantId,
            packageId,
            targetType,
            targetUserId,
            ct);

        // A redelivery for a session already fulfilled or in review returns handled, not ignored,
        // and grants nothing.
        if (Terminal(registration.Fulfillment.Status))
        {
            return Handled($"Checkout already {registration.Fulfillment.Status}. TenantId={tenantId} SessionId={sessionId}");
        }

        var experience = await _experienceContext.ResolveAsync(tenantId, ct);
        // Accounting-sponsored tenants never get the grant on this path. A received fulfillment
        // moves to review_required with reason commercial_context_changed. Later deliveries then
        // stop at the terminal check above.
        if (experience.Mode == CompanyCommercialMode.AccountingSponsored)
        {
            _uow.Begin();
            try
            {
                var current = await _fulfillmentRepo.GetForUpdateAsync(sessionId, ct);
                // Only a received fulfillment is moved to review. A missing row or any other
                // status is left as is, and the result is still handled.
                if (current?.Status == BillingCheckoutFulfillmentStatus.received)
                {
                    var marked = await _fulfillmentRepo.MarkReviewRequiredAsync(
                        sessionId,
                        "commercial_context_changed",
                        ct);
                    // A failed transition throws, so the transaction rolls back instead of
                    // reporting review for a row that did not change.
                    if (!marked)
                    {
                        throw new InvalidOperationException("Checkout fulfillment could not transition to review_required.");
                    }
                }

                _uow.Commit();
                return Handled($"Checkout requires commercial review. TenantId={tenantId} SessionId={sessionId}");
            }
            catch
            {
                _uow.Rollback();
                throw;
            }
        }

        _uow.Begin();
        try
        {
            // The receipt was registered just above, so a missing row is treated as an error and
            // rolls back.
            var lockedFulfillment = await _fulfillmentRepo.GetForUpdateAsync(sessionId, ct)
                ?? throw new InvalidOperationException("Checkout fulfillment was not found after receipt.");

            // The status can change between the first read and this re-read, so the terminal check
            // is repeated before granting to avoid a second grant.
            if (Terminal(lockedFulfillment.Status))
            {
                _uow.Commit();
                return Handled($"Checkout already {lockedFulfillment.Status}. TenantId={tenantId} SessionId={sessionId}");
            }

            // The grant runs before the fulfilled mark. If either throws, the catch below rolls
            // back and rethrows.
            await grant();

            if (!await _fulfillmentRepo.MarkFulfilledAsync(sessionId, ct))
            {
                throw new InvalidOperationException("Checkout fulfillment could not transition to fulfilled.");
            }

            _uow.Commit();
            return Handled($"Checkout fulfilled. TenantId={tenantId} SessionId={sessionId}");
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Any status other than these two lets processing continue to the review or grant step.
    /// </summary>
    private static bool Terminal(BillingCheckoutFulfillmentStatus status) => status is
        BillingCheckoutFulfillmentStatus.fulfilled or
        BillingCheckoutFulfillmentStatus.review_required;

    /// <summary>
    /// Input is trimmed and lower-cased, so " User " becomes user. Null or any other value yields
    /// null, and the purchase is ignored.
    /// </summary>
    private static string? NormalizeTargetType(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "tenant" => "tenant",
            "user" => "user",
            _ => null
        };

    /// <summary>
    /// Both plans are looked up ignoring case and compared by PriceEur. If either key has no policy
    /// the result is false, so the change is applied at once. Equal prices are not a downgrade.
    /// </summary>
    private bool IsDowngrade(string? currentKey, string selectedKey)
    {
        var currentPlan = _planPolicies.All.FirstOrDefault(p =>
            string.Equals(p.Key, currentKey, StringComparison.OrdinalIgnoreCase));
        var selectedPlan = _planPolicies.All.FirstOrDefault(p =>
            string.Equals(p.Key, selectedKey, StringComparison.OrdinalIgnoreCase));

        return currentPlan is not null && selectedPlan is not null &&
               selectedPlan.PriceEur < currentPlan.PriceEur;
    }

    /// <summary>
    /// Trialing, active, past_due and unpaid count as active while the period end is missing or
    /// still in the future. An active status whose period ended yesterday is not active, so a
    /// downgrade then applies immediately.
    /// </summary>
    private static bool IsSubscriptionActive(TenantSubscriptionState? state)
        => state is not null &&
           state.Status?.ToLowerInvariant() is "trialing" or "active" or "past_due" or "unpaid" &&
           (!state.CurrentPeriodEndUtc.HasValue || state.CurrentPeriodEndUtc.Value > DateTime.UtcNow);

    /// <summary>
    /// Comparison ignores case, and a null state or null status gives false.
    /// </summary>
    private static bool IsPastDue(TenantSubscriptionState? state)
        => string.Equals(state?.Status, "past_due", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The five recognized statuses map to lower case regardless of input casing. Null, empty or
    /// any other value, for example incomplete, becomes inactive.
    /// </summary>
    public static string MapStripeStatus(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "trialing" => "trialing",
        "active" => "active",
        "past_due" => "past_due",
        "canceled" => "canceled",
        "unpaid" => "unpaid",
        _ => "inactive"
    };

    private static BillingWebhookHandleResult Handled(string message)
        => new(BillingWebhookHandleStatus.handled, message);

    private static BillingWebhookHandleResult Ignored(string message)
        => new(BillingWebhookHandleStatus.ignored, message);
}
