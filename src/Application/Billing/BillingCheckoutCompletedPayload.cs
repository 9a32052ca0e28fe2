/*
 * Immutable record carrying the string fields of a completed checkout session, with no validation
 * applied here.
 */
namespace PririVel.Application.Billing;

public sealed record BillingCheckoutCompletedPayload(
    string SessionId,
    string Operation,
    string TenantId,
    string PlanKey,
    string PackageId,
    string TargetType,
    string TargetUserId,
    string RequestedByUserId,
    string CustomerId,
    string SubscriptionId);
