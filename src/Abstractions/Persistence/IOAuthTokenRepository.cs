using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// OAuth persistence over the global oauth_* tables.
/// Single-use codes + rotating refresh families; cross-tenant by design.
/// </summary>
public interface IOAuthTokenRepository
{
    /// <summary>
    /// Stores a code row that ConsumeCodeAsync later claims exactly once by its hash; only hashes
    /// reach this surface, never a raw code.
    /// </summary>
    Task InsertCodeAsync(OAuthAuthorizationCodeRecord code, CancellationToken ct);

    /// <summary>Atomic single-use claim (conditional UPDATE); null = no/unusable code.
    /// The codes table only ever holds unconsumed codes.</summary>
    Task<OAuthConsumedCode> ConsumeCodeAsync(string codeHash, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Plain lookup by hash with no claim, so it must not be used to decide whether a code may be
    /// redeemed; that decision belongs to ConsumeCodeAsync.
    /// </summary>
    Task<OAuthAuthorizationCodeRecord> FindCodeAsync(string codeHash, CancellationToken ct);

    /// <summary>
    /// Inserts one member of a rotating refresh family; RotateRefreshAsync and PurgeRefreshAsync
    /// key on the grant and hash written here.
    /// </summary>
    Task InsertRefreshAsync(OAuthRefreshTokenRecord token, CancellationToken ct);

    /// <summary>
    /// Decided rotation: FIRST issuance on an unrotated base succeeds exactly
    /// once (conditional UPDATE sets rotated_utc + replaced_by); presenting an
    /// already rotated token is replay of a consumed grant → the whole grant
    /// family is revoked. Scope and grant bounds are enforced from the durable
    /// token.
    /// </summary>
    Task<OAuthRotatedRefreshToken> RotateRefreshAsync(
        string tokenHash, string clientId, string successorHash, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Read-only lookup with no rotation or replay check, so it must never stand in for
    /// RotateRefreshAsync when issuing tokens.
    /// </summary>
    Task<OAuthRefreshTokenRecord> FindRefreshAsync(string tokenHash, CancellationToken ct);
    /// <summary>Purges EXPIRED tokens of ONE grant only (never a cross-grant
    /// keyed purge — a refresh must not delete a live sibling grant's chain).</summary>
    Task<int> PurgeRefreshAsync(Guid grantId, DateTimeOffset expiredBeforeUtc, CancellationToken ct);
}
