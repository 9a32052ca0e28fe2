/*
 * Models a tenant's billing subscription: status strings with a test for which ones count as live,
 * the subscription record with its Stripe identifiers and current period, a capacity record of
 * purchased and used credits, a request to grant credits for one paid invoice period, and the
 * result of consuming sponsored processing.
 */
using System;

namespace PririVel.Domain.Billing;

public static class AccountingSubscriptionStatuses
{
    public const string None = "none";
    public const string Inactive = "inactive";
    public const string Trialing = "trialing";
    public const string Active = "active";
    public const string PastDue = "past_due";
    public const string Unpaid = "unpaid";
    public const string Canceled = "canceled";

    /// <summary>
    /// True for trialing, active, past_due and unpaid; false for none, inactive, canceled, null and
    /// any other text, because == on strings is an exact, case-sensitive match, so "Active" is not
    /// live.
    /// </summary>
    public static bool IsLive(string status) =>
        status == Trialing || status == Active || status == PastDue || status == Unpaid;
}

public sealed record AccountingSubscription(
    string AccountingTenantId,
    string PlanKey,
    string? PendingPlanKey,
    string Status,
    string? StripeCustomerId,
    string? StripeSubscriptionId,
    DateTime? CurrentPeriodStartUtc,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd);

public sealed record AccountingSubscriptionCapacity(
    int PurchasedIngestionCredits,
    int PurchasedReprocessCredits,
    int UsedIngestionCredits);

public sealed record AccountingSubscriptionGrantRequest(
    string AccountingTenantId,
    string StripeInvoiceId,
    string StripeSubscriptionId,
    string PlanKey,
    DateTime PeriodStartUtc,
    DateTime PeriodEndUtc,
    int IngestionCredits,
    int ReprocessCredits,
    long AmountPaidMinor,
    string Currency,
    string StripeEventId)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through init syntax and stays true when an
    /// initializer leaves it out.
    /// </summary>
    public bool IngestionPooled { get; init; } = true;
}

public sealed record SponsoredProcessingConsumptionResult(
    bool Success,
    string? FailureReason = null);
