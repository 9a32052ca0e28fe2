/*
 * Turns authorization codes into refresh tokens, rotates refresh tokens, and checks grants for
 * token exchange. Redemption and rotation each run in one unit of work: Begin, the repository
 * calls, then Commit or Rollback, and any exception rolls back and is rethrown. Storage only ever
 * sees hashes of codes and secrets; the plain secret appears once, in the returned
 * OAuthTokenIssue. A code or refresh token presented after it was already consumed revokes its
 * whole grant.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.OAuth;

public sealed class OAuthTokenService : IOAuthTokenService
{
    private readonly IUnitOfWork _uow;
    private readonly IOAuthGrantRepository _grants;
    private readonly IOAuthTokenRepository _tokens;
    private readonly OAuthAuthorizationServerOptions _options;
    /// <summary>
    /// Every timestamp in this class comes from here; it defaults to TimeProvider.System.
    /// </summary>
    private readonly TimeProvider _clock;

    public OAuthTokenService(
        IUnitOfWork uow,
        IOAuthGrantRepository grants,
        IOAuthTokenRepository tokens,
        IOptions<OAuthAuthorizationServerOptions> options,
        TimeProvider? clock = null)
    {
        _uow = uow;
        _grants = grants;
        _tokens = tokens;
        _options = options.Value;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<OAuthTokenIssue> RedeemAuthorizationCodeAsync(OAuthCodeRedemption request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejects the request before any storage work. A malformed PKCE verifier gets the same
        // InvalidGrant as a wrong code.
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.ClientId)
            || string.IsNullOrEmpty(request.RedirectUri) || !OAuthPkce.IsValidVerifier(request.CodeVerifier))
            return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);

        var now = _clock.GetUtcNow();
        // All lookups use this hash, so the raw code never reaches the repositories.
        var codeHash = OAuthSecrets.Hash(request.Code);

        _uow.Begin();
        try
        {
            // A null result falls through to a second lookup, which separates a replayed code from
            // an unknown one.
            var consumed = await _tokens.ConsumeCodeAsync(codeHash, now, ct);
            if (consumed is null)
            {
                var existing = await _tokens.FindCodeAsync(codeHash, ct);
                // Only a code that exists and already has ConsumedUtc set triggers revocation; an
                // unknown code simply fails.
                if (existing?.ConsumedUtc is not null)
                {
                    // An auth code presented after consumption means replay or theft.
                    await _grants.RevokeAsync(existing.GrantId, ownerUserId: null, clientId: null,
                        reason: "code_replay", now, ct);
                }
                // The commit makes the revocation persist even though the caller receives only
                // InvalidGrant.
                _uow.Commit();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);
            }

            // All three checks are ordinal, so a client ID or redirect URI differing only in case
            // fails.
            var match = string.Equals(consumed.ClientId, request.ClientId, StringComparison.Ordinal)
                && string.Equals(consumed.RedirectUri, request.RedirectUri, StringComparison.Ordinal)
                && OAuthPkce.Verify(request.CodeVerifier, consumed.CodeChallenge);
            if (!match)
            {
                // A mismatch revokes the grant and commits it together with the code's
                // consumption, so retrying with a correct verifier cannot succeed.
                await _grants.RevokeAsync(consumed.GrantId, ownerUserId: null, clientId: null,
                    reason: "code_verification_failed", now, ct);
                _uow.Commit();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);
            }

            var grant = await _grants.FindUsableAsync(consumed.GrantId, ct);
            if (grant is null)
            {
                _uow.Commit();  // the code consumption still counts.
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);
            }
            // Resource is optional in the request, but when given it must equal the grant's
            // resource exactly. On a mismatch the result is InvalidTarget and the consumption is
            // still committed.
            if (!string.IsNullOrEmpty(request.Resource)
                && !string.Equals(request.Resource, grant.Resource, StringComparison.Ordinal))
            {
                _uow.Commit();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidTarget);
            }

            var secret = OAuthSecrets.NewSecret();
            // This is an absolute expiry: with RefreshAbsoluteDays 30, the token expires 30 days
            // after now.
            var expires = now.AddDays(_options.RefreshAbsoluteDays);

            // New refresh families purge retention-expired rows first.
            await _tokens.PurgeRefreshAsync(grant.Id, now.AddDays(-_options.RefreshRetentionDays), ct);
            // Each redemption starts a new token family; only the hash of the secret is stored.
            await _tokens.InsertRefreshAsync(new OAuthRefreshTokenRecord(
                TokenHash: OAuthSecrets.Hash(secret),
                GrantId: grant.Id,
                FamilyId: Guid.NewGuid(),
                CreatedUtc: now,
                ExpiresUtc: expires,
                ConsumedUtc: null,
                RevokedUtc: null,
                ReplacedByHash: null), ct);

            await _grants.TouchLastUsedAsync(grant.Id, now, TimeSpan.FromSeconds(_options.LastUsedTouchSeconds), ct);
            _uow.Commit();

            // The plain secret leaves the service only through this return value.
            return new OAuthTokenIssue(OAuthTokenOutcome.Issued, grant.Id, grant.UserId, grant.ClientId,
                grant.Resource, grant.Scopes, secret, expires);
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    public async Task<OAuthTokenIssue> RotateRefreshTokenAsync(OAuthRefreshRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.RefreshToken) || string.IsNullOrWhiteSpace(request.ClientId))
            return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);

        var now = _clock.GetUtcNow();
        var hash = OAuthSecrets.Hash(request.RefreshToken);
        // The successor secret is created before the transaction, and only its hash goes to
        // RotateRefreshAsync, together with the client ID.
        var successorSecret = OAuthSecrets.NewSecret();

        _uow.Begin();
        try
        {
            var rotated = await _tokens.RotateRefreshAsync(hash, request.ClientId, OAuthSecrets.Hash(successorSecret), now, ct);
            if (rotated is null)
            {
                var existing = await _tokens.FindRefreshAsync(hash, ct);
                // Applies the same replay rule as codes: a refresh token already consumed revokes
                // its grant before the failure is returned.
                if (existing?.ConsumedUtc is not null)
                    await _grants.RevokeAsync(existing.GrantId, ownerUserId: null, clientId: null, reason: "refresh_replay", now, ct);
                _uow.Commit();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);
            }

            var grant = await _grants.FindUsableAsync(rotated.GrantId, ct);
            if (grant is null)
            {
                // Unlike code redemption, this rolls back, which undoes the rotation just
                // performed inside this unit of work.
                _uow.Rollback();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidGrant);
            }
            if (!string.IsNullOrEmpty(request.Resource)
                && !string.Equals(request.Resource, grant.Resource, StringComparison.Ordinal))
            {
                // A resource mismatch also rolls back the rotation, then reports InvalidTarget.
                _uow.Rollback();
                return OAuthTokenIssue.Failed(OAuthTokenOutcome.InvalidTarget);
            }

            await _tokens.PurgeRefreshAsync(grant.Id, now.AddDays(-_options.RefreshRetentionDays), ct);
            await _grants.TouchLastUsedAsync(grant.Id, now, TimeSpan.FromSeconds(_options.LastUsedTouchSeconds), ct);
            _uow.Commit();

            // The expiry comes from the record RotateRefreshAsync returned and is not recomputed
            // from RefreshAbsoluteDays.
            return new OAuthTokenIssue(OAuthTokenOutcome.Issued, grant.Id, grant.UserId, grant.ClientId,
                grant.Resource, grant.Scopes, successorSecret, rotated.ExpiresUtc);
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    public async Task<OAuthGrantExchangeResult> ValidateGrantForExchangeAsync(
        Guid grantId, string resource, IReadOnlyCollection<string>? scopes, CancellationToken ct)
    {
        // Guid.Empty fails without a repository lookup.
        var grant = grantId == Guid.Empty ? null : await _grants.FindUsableAsync(grantId, ct);
        // Here resource is required, unlike in redemption and rotation, and it must match the
        // grant ordinally.
        if (grant is null || string.IsNullOrEmpty(resource)
            || !string.Equals(grant.Resource, resource, StringComparison.Ordinal))
            return OAuthGrantExchangeResult.Failed(OAuthExchangeOutcome.InvalidGrant);

        var granted = grant.Scopes;
        // Null or empty scopes mean the grant's full scope set is returned.
        if (scopes is { Count: > 0 })
        {
            var normalized = OAuthScopes.Normalize(scopes);
            // Requested scopes must be a subset of the grant's scopes. With {read, write} granted,
            // requesting {read} yields read, while {admin} gives InvalidScope, as does a request
            // that normalises to nothing.
            if (normalized.Length == 0 || !normalized.All(s => granted.Contains(s, StringComparer.Ordinal)))
                return OAuthGrantExchangeResult.Failed(OAuthExchangeOutcome.InvalidScope);
            granted = normalized;
        }

        // No unit of work wraps this method, so the touch is written on its own.
        await _grants.TouchLastUsedAsync(grant.Id, _clock.GetUtcNow(), TimeSpan.FromSeconds(_options.LastUsedTouchSeconds), ct);
        return new OAuthGrantExchangeResult(OAuthExchangeOutcome.Valid, grant.Id, grant.UserId, grant.ClientId,
            grant.Resource, granted);
    }

    /// <summary>
    /// Guid.Empty returns false without a repository call.
    /// </summary>
    public Task<bool> IsGrantActiveAsync(Guid grantId, CancellationToken ct)
        => grantId == Guid.Empty ? Task.FromResult(false) : _grants.IsUsableAsync(grantId, ct);
}
