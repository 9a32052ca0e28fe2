using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application;

/// <summary>Verifies step-up authentication for high-risk reconciliation decisions.</summary>
/// <remarks>
/// Recent re-auth gate. Verifies a short-lived "recent re-auth token"
/// issued by the backend's `/api/users/re-auth` endpoint, which in turn
/// requires re-entry of the user's password or TOTP.
///
/// The token is single-use & TTL-bounded; revocation is enforced through
/// the LibAuthExchange outbox so the JWT revocation pipeline already in
/// place for refresh tokens is reused verbatim. There is no per-token
/// ledger here — that lives in lib online.
/// </remarks>
public interface IClosureReauthenticationVerifier
{
    /// <summary>
    /// Returns true when the token is present and the underlying identity
    /// provider confirms the user re-authenticated (e.g. fresh TOTP).
    /// Verification consumes the single-use token. Call it once, at the gated action, since a
    /// repeat with that token should fail.
    /// </summary>
    Task<bool> VerifyAndConsumeAsync(
        string userId,
        string reauthToken,
        CancellationToken ct = default);
}

/// <summary>Default until a host selects a real verifier; fail-closed without network I/O.</summary>
public sealed class MissingClosureReauthenticationVerifier
    : IClosureReauthenticationVerifier
{
    /// <summary>
    /// Always false regardless of input, so every step-up check is refused until a real verifier is
    /// registered; no token is consumed.
    /// </summary>
    public Task<bool> VerifyAndConsumeAsync(
        string userId,
        string reauthToken,
        CancellationToken ct) =>
        Task.FromResult(false);
}
