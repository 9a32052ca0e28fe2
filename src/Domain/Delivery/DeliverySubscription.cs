/*
 * Links a company and event name to a target address with an auth type and value; ResolveChannel
 * picks webhook or e-mail from the address text, and ResolveEmailTo reduces it to the recipient.
 */
namespace PririVel.Domain.Delivery;

public sealed class DeliverySubscription
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string EndpointUrl { get; set; } = string.Empty;
    public AuthType AuthType { get; set; }
    public string? AuthValue { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Decide webhook (HTTP POST) ou e-mail com base em <c>EndpointUrl</c>.</summary>
    public DeliveryChannel ResolveChannel()
    {
        if (EndpointUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return DeliveryChannel.Email;
        if (EndpointUrl.Contains('@') &&
            !EndpointUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !EndpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return DeliveryChannel.Email;
        return DeliveryChannel.Webhook;
    }

    public string ResolveEmailTo()
    {
        if (EndpointUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return EndpointUrl["mailto:".Length..].Trim();
        return EndpointUrl.Trim();
    }
}
