/*
 * Immutable record of one authorization request; UserId and DecidedUtc are its only nullable
 * members.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.OAuth
{
    /// <summary>
    /// Status is a plain string, so no set of allowed values is enforced here.
    /// </summary>
    public sealed record OAuthAuthorizationRequestRecord(
        Guid Id,
        string ClientId,
        string RedirectUri,
        string Resource,
        IReadOnlyList<string> Scopes,
        string CodeChallenge,
        string State,
        string Status,
        string? UserId,
        DateTimeOffset CreatedUtc,
        DateTimeOffset ExpiresUtc,
        DateTimeOffset? DecidedUtc);
}
