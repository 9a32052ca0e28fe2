/*
 * Immutable record linking a code hash to grant and request Guids; ConsumedUtc is its only
 * nullable timestamp.
 */
using System;

namespace PririVel.Domain.OAuth
{
    public sealed record OAuthAuthorizationCodeRecord(
        string CodeHash,
        Guid GrantId,
        Guid RequestId,
        string RedirectUri,
        string CodeChallenge,
        DateTimeOffset CreatedUtc,
        DateTimeOffset ExpiresUtc,
        DateTimeOffset? ConsumedUtc);
}
