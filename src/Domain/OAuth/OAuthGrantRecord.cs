/*
 * Immutable record of a user's grant to a client for one resource and a scope list.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.OAuth
{
    /// <summary>
    /// RevokedUtc, RevokedReason and LastUsedUtc are nullable; UserId is required here, unlike in
    /// the request record.
    /// </summary>
    public sealed record OAuthGrantRecord(
        Guid Id,
        string UserId,
        string ClientId,
        string Resource,
        IReadOnlyList<string> Scopes,
        string Status,
        DateTimeOffset CreatedUtc,
        DateTimeOffset? RevokedUtc,
        string? RevokedReason,
        DateTimeOffset? LastUsedUtc);
}
