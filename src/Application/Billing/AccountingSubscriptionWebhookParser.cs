using System.Text.Json;

namespace PririVel.Application.Billing;

/// <summary>
/// Parses the accounting product's Stripe webhook envelope.
///
/// The event body is Stripe's own JSON, so this is a tolerant projection rather
/// than a DTO that can break: a renamed or missing field degrades to null, and
/// the consumer decides what a null means. Deliberately separate from
/// <c>BillingWebhookOrchestrationService.ParseEvent</c>, which targets the
/// platform's flat envelope and checks an exact field set — that coupling is
/// exactly what this product must not share.
/// </summary>
public static class AccountingSubscriptionWebhookParser
{
    /// <returns>
    /// <c>false</c> when the body is not valid JSON or lacks the four fields
    /// Stripe always sends. A valid event of an unsupported type still parses;
    /// it simply carries no payload, so the service ignores it while the parent
    /// still persists it for replay.
    /// </returns>
    public static bool TryParse(string rawJson, out AccountingSubscriptionEvent? parsed)
    {
        // Cleared first so every false return leaves the caller with null, never a half-built
        // event.
        parsed = null;
        if (string.IsNullOrWhiteSpace(rawJson)) return false;

        try
        {
            using JsonDocument document = JsonDocument.Parse(rawJson);

            // Only id, type, created and data.object are required; every other field degrades to
            // null so a Stripe schema change cannot reject the whole event.
            JsonElement root = document.RootElement;
            string id = Str(root, "id"), type = Str(root, "type");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) return false;
            // A non-integer or fractional created value fails TryGetInt64 and rejects the event
            // rather than guessing a timestamp.
            if (!root.TryGetProperty("created", out JsonElement created) || created.ValueKind != JsonValueKind.Number
                || !created.TryGetInt64(out long unix)) return false;
            if (!root.TryGetProperty("data", out JsonElement data)
                || !data.TryGetProperty("object", out JsonElement obj)
                || obj.ValueKind != JsonValueKind.Object) return false;

            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for values outside the
            // DateTime range, which the catch turns into a false return.
            DateTime createdUtc = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            // Unlisted types still parse with all payloads null, so the handler can ignore them
            // without the parse being treated as a failure.
            parsed = type switch
            {
                "checkout.session.completed" => new(id, type, createdUtc, Checkout: ParseCheckout(obj)),
                "invoice.paid" => new(id, type, createdUtc, Invoice: ParseInvoice(obj)),
                "customer.subscription.created" or "customer.subscription.updated"
                    or "customer.subscription.deleted" => new(id, type, createdUtc, Subscription: ParseSubscription(obj)),
                // A valid event type this product does not act on
                _ => new(id, type, createdUtc),
            };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException or InvalidOperationException)
        {
            return false;
        }
    }

    private static AccountingCheckoutCompletedPayload ParseCheckout(JsonElement obj)
    {
        JsonElement metadata = Child(obj, "metadata");
        return new AccountingCheckoutCompletedPayload(
            SessionId: Str(obj, "id"),
            Mode: Str(obj, "mode"),
            Operation: Str(metadata, "accountingSubscriptionOperation"),
            // Carried from our own session creation, so it is authoritative.
            // client_reference_id is the fallback Stripe pairs it with.
            TenantId: Str(metadata, "accountingTenantId") ?? Str(obj, "client_reference_id"),
            PlanKey: Str(metadata, "accountingPlanKey"),
            CustomerId: StrOrId(obj, "customer"),
            SubscriptionId: StrOrId(obj, "subscription"));
    }

    private static AccountingInvoicePaidPayload ParseInvoice(JsonElement obj)
    {
        // The parent moved the subscription id into parent.subscription_details
        // but kept the old top-level field; accept either.
        string? subscription = StrOrId(obj, "subscription")
            ?? StrOrId(Child(Child(Child(obj, "parent"), "subscription_details"), "subscription"));

        // An absent or malformed lines node yields an empty list, which the handler reads as a
        // non-accounting invoice.
        var lines = new List<AccountingInvoiceLine>();
        JsonElement linesNode = Child(obj, "lines");
        if (linesNode.ValueKind == JsonValueKind.Object
            && linesNode.TryGetProperty("data", out JsonElement lineData)
            && lineData.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement line in lineData.EnumerateArray())
            {
                // The parent nests the price under pricing.price_details.
                string? priceId = StrOrId(line, "price")
                    ?? StrOrId(Child(Child(line, "pricing"), "price_details"), "price");
                JsonElement period = Child(line, "period");
                // Each period bound is null when missing; the handler rejects a line whose start
                // or end is null.
                lines.Add(new AccountingInvoiceLine(priceId, Seconds(period, "start"), Seconds(period, "end")));
            }
        }

        return new AccountingInvoicePaidPayload(
            InvoiceId: Str(obj, "id"),
            CustomerId: StrOrId(obj, "customer"),
            SubscriptionId: subscription,
            BillingReason: Str(obj, "billing_reason"),
            AmountPaidMinor: obj.TryGetProperty("amount_paid", out JsonElement amount) && amount.ValueKind == JsonValueKind.Number && amount.TryGetInt64(out long minor) ? minor : -1,
            Currency: Str(obj, "currency")?.ToUpperInvariant(),
            Lines: lines);
    }

    private static AccountingSubscriptionChangedPayload ParseSubscription(JsonElement obj)
    {
        DateTime? periodEnd = Seconds(obj, "current_period_end");

        // The parent moved the period onto items[].current_period_end.
        if (periodEnd is null)
        {
            JsonElement items = Child(obj, "items");
            if (items.ValueKind == JsonValueKind.Object
                && items.TryGetProperty("data", out JsonElement itemData)
                && itemData.ValueKind == JsonValueKind.Array)
            {
                // With several items the latest period end wins; when no item has one, Max over
                // nullable values returns null instead of throwing.
                periodEnd = itemData.EnumerateArray().Select(item => Seconds(item, "current_period_end")).Where(value => value is not null).Max();
            }
        }

        return new AccountingSubscriptionChangedPayload(
            SubscriptionId: Str(obj, "id"),
            CustomerId: StrOrId(obj, "customer"),
            Status: Str(obj, "status"),
            CurrentPeriodEndUtc: periodEnd,
            CancelAtPeriodEnd: obj.TryGetProperty("cancel_at_period_end", out JsonElement c) && c.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Returns a default element (ValueKind Undefined) for a missing name or a non-object node, so
    /// chained lookups never throw.
    /// </summary>
    private static JsonElement Child(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out JsonElement value) ? value : default;

    private static string? Str(JsonElement node, string name)
    {
        JsonElement value = Child(node, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Stripe references customers, subscriptions and prices either as a
    /// string id or as an expanded object carrying the same id.
    /// </summary>
    private static string? StrOrId(JsonElement node, string name) => StrOrId(Child(node, name));

    /// <summary>
    /// An expanded object without a string id yields null, the same as an absent reference.
    /// </summary>
    private static string? StrOrId(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Object when value.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String => id.GetString(),
        _ => null,
    };

    private static DateTime? Seconds(JsonElement node, string name)
    {
        JsonElement value = Child(node, name);
        // A fractional or oversized number yields null here instead of throwing, unlike the
        // envelope's created field.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long unix)
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
            : null;
    }
}
