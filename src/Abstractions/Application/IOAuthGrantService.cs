using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Revocation comes from two sides: the user (RevokeAsync, RevokeAllForUserAsync) and the
    /// client (RevokeByRefreshTokenAsync, RevokeForClientAsync). User-side calls are keyed by
    /// userId and client-side calls by clientId. All are idempotent, so a repeated request is
    /// harmless. Only RevokeAllForUserAsync reports a count.
    /// </summary>
    public interface IOAuthGrantService
    {
        /// <summary>
        /// Lists every grant the user has approved, newest first. Used by the
        /// account SPA to render the “OAuth grants” panel.
        /// </summary>
        Task<IReadOnlyList<OAuthGrantSummary>> ListForUserAsync(
            string userId, CancellationToken ct);

        /// <summary>
        /// User-initiated revocation from the account SPA. Idempotent.
        /// </summary>
        Task RevokeAsync(string userId, Guid grantId, CancellationToken ct);

        /// <summary>
        /// Client-initiated revocation. Called by the token controller
        /// when an OAuth client posts to /oauth/token/revoke with its refresh
        /// token. Idempotent — does nothing if the token is unknown.
        /// </summary>
        Task RevokeByRefreshTokenAsync(
            string clientId, string refreshToken, CancellationToken ct);

        /// <summary>
        /// Client-initiated revocation of a specific grant. Mirrors
        /// <see cref="RevokeByRefreshTokenAsync"/> for RFC 7009
        /// <c>token_type_hint=access_token</c>.
        /// </summary>
        Task RevokeForClientAsync(
            string clientId, Guid grantId, CancellationToken ct);

        /// <summary>
        /// Revokes every non-revoked OAuth grant the user owns,
        /// cascading the access + refresh tokens so an account-move flow
        /// (initiated from LibAuth POST /api/account/move, gated by step-up)
        /// kills downstream client credentials in one shot. Idempotent.
        /// </summary>
        Task<int> RevokeAllForUserAsync(string userId, CancellationToken ct);
    }
}
