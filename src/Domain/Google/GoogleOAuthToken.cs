/*
 * Google OAuth tokens stored for one user in one tenant: a required refresh token plus an optional
 * cached access token, its type, an ID token and the access token's expiry.
 */
namespace PririVel.Domain.Google;

public sealed class GoogleOAuthToken
{
    public string TenantId { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    public string? AccessToken { get; set; }

    public string? TokenType { get; set; }

    public string? IdToken { get; set; }

    public DateTimeOffset? AccessTokenExpiresAtUtc { get; set; }

    public DateTimeOffset? UpdatedAtUtc { get; set; }
}
