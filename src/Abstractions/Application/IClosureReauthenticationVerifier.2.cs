namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// C3 — recent re-auth gate. Verifies a short-lived "recent re-auth token"
    /// issued by the backend's `/api/users/re-auth` endpoint, which in turn
    /// requires re-entry of the user's password or TOTP.
    ///
    /// The token is single-use & TTL-bounded; revocation is enforced through
    /// the LibAuthExchange outbox so the JWT revocation pipeline already in
    /// place for refresh tokens is reused verbatim. There is no per-token
    /// ledger here — that lives in lib online.
    /// </summary>
    public interface IClosureReauthenticationVerifier
    {
        /// <summary>
        /// Verification consumes the single-use token. Call it once, at the gated action, since a
        /// repeat with that token should fail.
        /// </summary>
        Task<bool> VerifyAndConsumeAsync(string userId, string reauthToken, CancellationToken ct);
    }
}
