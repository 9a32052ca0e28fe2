/*
 * Refresh token keyed by its hash and tied to a grant and family, with nullable consumed time,
 * revoked time and replacement hash.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthRefreshTokenRecord(
    string TokenHash,
    Guid GrantId,
    Guid FamilyId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset? ConsumedUtc,
    DateTimeOffset? RevokedUtc,
    string? ReplacedByHash);
