using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application;

/// <summary>Verifies step-up authentication for high-risk reconciliation decisions.</summary>
public interface IClosureReauthenticationVerifier
{
    /// <summary>
    /// Returns true when the token is present and the underlying identity
    /// provider confirms the user re-authenticated (e.g. fresh TOTP).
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
