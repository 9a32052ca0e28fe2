/*
 * Extracts the fields of a checkout-completed event from raw Stripe webhook JSON into a payload
 * record. It returns false for blank input, malformed JSON, or a body without data.object. Tenant,
 * plan, operation, package and target fields come from metadata, with client_reference_id as the
 * fallback tenant. Customer and subscription may be plain ids or expanded objects. Missing or
 * non-string values become null instead of failing the parse, leaving validation to the
 * orchestration service.
 */
using System.Text.Json;

namespace PririVel.Application.Billing;

public static class BillingWebhookPayloadParser
{
    /// <summary>
    /// Returns true even without a session id. SessionId is then null despite the null-forgiving
    /// operator, and HandleCheckoutCompletedAsync ignores such payloads.
    /// </summary>
    public static bool TryParseCheckoutCompleted(string rawJson, out BillingCheckoutCompletedPayload? payload)
    {
        payload = null;

        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            // Los eventos de Stripe envuelven el objeto de negocio en data.object.
            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("object", out var obj))
            {
                return false;
            }

            // Without metadata, the default JsonElement has kind Undefined, so every metadata
            // lookup below returns null.
            var metadata = obj.TryGetProperty("metadata", out var meta) ? meta : default;

            var tenantId = GetString(metadata, "tenantId");
            // A blank or whitespace-only metadata tenantId also triggers the fallback to
            // client_reference_id.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                tenantId = GetString(obj, "client_reference_id");
            }

            var planKey = GetString(metadata, "planKey");
            var operation = GetString(metadata, "billingOperation");
            var packageId = GetString(metadata, "packageId");
            var targetType = GetString(metadata, "targetType");
            var targetUserId = GetString(metadata, "targetUserId");
            var requestedByUserId = GetString(metadata, "requestedByUserId");

            // An expanded customer or subscription object yields its string id property. Any other
            // shape yields null.
            var customerId = GetStringOrObjectId(obj, "customer");
            var subscriptionId = GetStringOrObjectId(obj, "subscription");
            var sessionId = GetString(obj, "id");

            payload = new BillingCheckoutCompletedPayload(
                SessionId: sessionId!,
                Operation: operation,
                TenantId: tenantId,
                PlanKey: planKey,
                PackageId: packageId,
                TargetType: targetType,
                TargetUserId: targetUserId,
                RequestedByUserId: requestedByUserId,
                CustomerId: customerId,
                SubscriptionId: subscriptionId
            );

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Non-string values return null rather than their text. For example, a packageId sent as the
    /// number 5 reads as null and the purchase is later ignored.
    /// </summary>
    private static string? GetString(JsonElement node, string propertyName)
    {
        if (node.ValueKind != JsonValueKind.Object ||
            !node.TryGetProperty(propertyName, out var value) ||
            value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static string? GetStringOrObjectId(JsonElement node, string propertyName)
    {
        if (node.ValueKind != JsonValueKind.Object ||
            !node.TryGetProperty(propertyName, out var value) ||
            value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        if (value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("id", out var id) &&
            id.ValueKind == JsonValueKind.String)
        {
            return id.GetString();
        }

        return null;
    }
}
