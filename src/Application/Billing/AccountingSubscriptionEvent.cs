/*
 * Immutable event record holding an id, a type string, a UTC creation time and three optional
 * payloads, each null unless given.
 */
using System;

namespace PririVel.Application.Billing
{
    /// <summary>
    /// As a positional record, two events are equal only when all six values are equal.
    /// </summary>
    public sealed record AccountingSubscriptionEvent(
        string Id,
        string Type,
        DateTime CreatedUtc,
        AccountingCheckoutCompletedPayload? Checkout = null,
        AccountingInvoicePaidPayload? Invoice = null,
        AccountingSubscriptionChangedPayload? Subscription = null);
}
