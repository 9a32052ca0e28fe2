using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;
using PririVel.Options;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace PririVel.Application.Identity;

// Issuance, single-use rotation with family-wide replay detection, and revocation
// of opaque refresh tokens.
public sealed class RefreshTokenService
{
    private const int DeviceLabelMaxLength = 120;

    private readonly IRefreshTokenRepository _tokens;
    private readonly IUserRepository _users;
    private readonly RefreshTokenOptions _options;
    private readonly TimeProvider _clock;

    public RefreshTokenService(IRefreshTokenRepository tokens, IUserRepository users,
        IOptions<RefreshTokenOptions> options, TimeProvider? clock = null)
    {
        _tokens = tokens;
        _users = users;
        _options = options.Value;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<IssuedRefreshToken> IssueAsync(string userId, string? deviceLabel, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("A user id is required.", nameof(userId));

        var now = _clock.GetUtcNow();
        // Purging the user's expired or long-rotated records before each login keeps the table
        // from growing with every device login; rotated records are kept RotatedRetentionDays so
        // replays of them can still be recognised.
        await _tokens.PurgeAsync(userId, now, TimeSpan.FromDays(_options.RotatedRetentionDays), ct);

        var secret = NewSecret();
        // The returned expiry is the sliding one; the absolute expiry caps how far rotations can
        // extend a family.
        var expires = now.AddDays(_options.SlidingDays);
        await _tokens.InsertAsync(new RefreshTokenRecord(
            Id: Guid.NewGuid(),
            // A fresh login is a fresh family; rotations inherit this id.
            FamilyId: Guid.NewGuid(),
            UserId: userId,
            TokenHash: Hash(secret),
            DeviceLabel: NormalizeLabel(deviceLabel),
            CreatedUtc: now,
            ExpiresUtc: expires,
            AbsoluteExpiresUtc: now.AddDays(_options.AbsoluteDays),
            RotatedUtc: null,
            RevokedUtc: null), ct);

        return new IssuedRefreshToken(secret, expires);
    }

    public async Task<RefreshTokenRotation> RotateAsync(string presentedToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(presentedToken))
            return RefreshTokenRotation.Invalid;

        var now = _clock.GetUtcNow();
        var hash = Hash(presentedToken);
        // The successor secret is made before the repository call so only its hash is stored; the
        // plain secret exists only in the returned value.
        var successorSecret = NewSecret();
        var successor = await _tokens.RotateAsync(
            hash,
            Guid.NewGuid(),
            Hash(successorSecret),
            now,
            TimeSpan.FromDays(_options.SlidingDays),
            ct);

        // A null successor covers unknown, expired, revoked and already-rotated tokens alike, so
        // the caller always gets the same Invalid answer.
        if (successor is null)
        {
            // Concurrent-use grace or a lost rotation is no verdict at all. Only a
            // token that was GENUINELY rotated earlier marks its family as stolen.
            await RevokeFamilyIfReplayedAsync(hash, now, ct);
            return RefreshTokenRotation.Invalid;
        }

        // The user is checked after rotation, so a disabled or missing account also loses every
        // other device in the family, not just this request.
        var user = await _users.GetByIdAsync(successor.UserId, ct);
        if (user is null || user.DisabledUtc is not null)
        {
            await _tokens.RevokeFamilyAsync(successor.FamilyId, now, ct);
            return RefreshTokenRotation.Invalid;
        }

        return new RefreshTokenRotation(
            RefreshTokenRotationOutcome.Rotated,
            user.Id,
            user.Email ?? string.Empty,
            new IssuedRefreshToken(successorSecret, successor.ExpiresUtc));
    }

    // Authenticated self-revocation of a device session: revoke the whole family
    // the presented token belongs to. Unknown tokens are a silent no-op.
    public async Task RevokeAsync(string presentedToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(presentedToken))
            return;

        var record = await _tokens.FindAsync(Hash(presentedToken), ct);
        if (record is not null)
            await _tokens.RevokeFamilyAsync(record.FamilyId, _clock.GetUtcNow(), ct);
    }

    /// <summary>
    /// Revokes across every family of the user, for example after a password change.
    /// </summary>
    public Task RevokeAllForUserAsync(string userId, CancellationToken ct) =>
        _tokens.RevokeAllForUserAsync(userId, _clock.GetUtcNow(), ct);

    // A replay past the grace window means one of the two clients is operating on
    // a superseded token: revoke the family. Inside grace it is a concurrent use,
    // so the client stays logged in.
    private async Task RevokeFamilyIfReplayedAsync(string hash, DateTimeOffset now, CancellationToken ct)
    {
        var found = await _tokens.FindAsync(hash, ct);
        // Only a token already rotated and not yet revoked counts as a replay; unknown tokens and
        // revoked families return without any write.
        if (found?.RotatedUtc is null || found.RevokedUtc is not null)
            return;

        // With a grace of 30 seconds, a replay 10 seconds after rotation is tolerated, while one
        // 31 seconds after revokes the family.
        var sinceRotation = now - found.RotatedUtc.Value;
        if (sinceRotation <= TimeSpan.FromSeconds(_options.ReuseGraceSeconds))
            return;

        await _tokens.RevokeFamilyAsync(found.FamilyId, now, ct);
    }

    private static string NewSecret() =>
        // 32 random bytes.
        Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Only this hex SHA-256 digest is ever stored or looked up, so the same UTF-8 secret must
    /// always give the same hash.
    /// </summary>
    private static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? NormalizeLabel(string? label)
    {
        var trimmed = label?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        // Labels are trimmed and cut to 120 characters; blank labels are stored as null.
        return trimmed.Length <= DeviceLabelMaxLength ? trimmed : trimmed[..DeviceLabelMaxLength];
    }
}
