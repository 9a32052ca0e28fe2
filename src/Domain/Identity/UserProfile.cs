/*
 * Per-user profile details: an optional tax number and phone, a country code defaulting to PT, and
 * a nullable preference for hiding failed documents.
 */
namespace PririVel.Domain.Identity;

public sealed class UserProfile
{
    public string UserId { get; set; } = string.Empty;

    public string? Nif { get; set; }

    public string CountryCode { get; set; } = "PT";

    public string? Phone { get; set; }

    public bool? HideFailedDocuments { get; set; }

    public DateTimeOffset? CreatedUtc { get; set; }

    public DateTimeOffset? UpdatedUtc { get; set; }
}
