/*
 * Carries the grant, family and expiry time of a rotated refresh token.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthRotatedRefreshToken(
    Guid GrantId,
    Guid FamilyId,
    DateTimeOffset ExpiresUtc);
