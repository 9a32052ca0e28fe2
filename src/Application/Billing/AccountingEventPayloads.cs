/*
 * Immutable records carrying accounting event data for completed checkouts, paid invoices with
 * their priced lines, and subscription status changes.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Application.Billing;

/// <summary>
/// Either period bound may be null, so consumers must handle lines without dates.
/// </summary>
public sealed record AccountingInvoiceLine(
    string PriceId,
    DateTime? PeriodStartUtc,
    DateTime? PeriodEndUtc);

public sealed record AccountingCheckoutCompletedPayload(
    string SessionId,
    string Mode,
    string Operation,
    string TenantId,
    string PlanKey,
    string CustomerId,
    string SubscriptionId);

/// <summary>
/// Lines is a read-only view, but record equality compares the list reference, not its items.
/// </summary>
public sealed record AccountingInvoicePaidPayload(
    string InvoiceId,
    string CustomerId,
    string SubscriptionId,
    string BillingReason,
    long AmountPaidMinor,
    string Currency,
    IReadOnlyList<AccountingInvoiceLine> Lines);

public sealed record AccountingSubscriptionChangedPayload(
    string SubscriptionId,
    string CustomerId,
    string Status,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd);
