using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;

namespace PririVel.Application.OAuth;

/// <summary>
/// The user's connected-applications view: listing active grants and revoking them by user or by client.
/// </summary>
public sealed class OAuthGrantService : IOAuthGrantService
{
    private readonly IOAuthGrantRepository _grants;
    private readonly TimeProvider _clock;

    public OAuthGrantService(IOAuthGrantRepository grants, TimeProvider? clock = null)
    {
        _grants = grants;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OAuthGrantSummary>> ListForUserAsync(string userId, CancellationToken ct)
        => string.IsNullOrWhiteSpace(userId) ? Array.Empty<OAuthGrantSummary>() : await _grants.ListActiveForUserAsync(userId, ct);

    /// <inheritdoc />
    public async Task RevokeAsync(string userId, Guid grantId, CancellationToken ct)
    {
        // Blank users and Guid.Empty are ignored silently rather than reported, so the caller gets
        // no signal either way.
        if (string.IsNullOrWhiteSpace(userId) || grantId == Guid.Empty)
        {
            return;
        }

        // Scoped by user, with no client filter: a grant id belonging to another user matches
        // nothing.
        await _grants.RevokeAsync(grantId, userId, null, "user_revoked", _clock.GetUtcNow(), ct);
    }

    /// <inheritdoc />
    public async Task RevokeByRefreshTokenAsync(string? clientId, string? refreshToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        // Client-scoped and generic: a refresh token the caller does not own behaves exactly like an unknown one.
        var grantId = await _grants.FindGrantIdByRefreshTokenAsync(OAuthSecrets.Hash(refreshToken), ct);
        if (grantId.HasValue)
        {
            // Revocation is filtered by clientId, so a token issued to another client is found but
            // not revoked, which matches the behaviour for an unknown token.
            await _grants.RevokeAsync(grantId.Value, null, clientId, "client_revoked", _clock.GetUtcNow(), ct);
        }
    }

    /// <inheritdoc />
    public async Task RevokeForClientAsync(string clientId, Guid grantId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(clientId) || grantId == Guid.Empty)
        {
            return;
        }

        // Client-scoped: an id naming another client's grant matches nothing.
        await _grants.RevokeAsync(grantId, null, clientId, "client_revoked", _clock.GetUtcNow(), ct);
    }

    /// <inheritdoc />
    public Task<int> RevokeAllForUserAsync(string userId, CancellationToken ct)
        => string.IsNullOrWhiteSpace(userId) ? Task.FromResult(0) : _grants.RevokeAllForUserAsync(userId, "user_disabled", _clock.GetUtcNow(), ct);
}
