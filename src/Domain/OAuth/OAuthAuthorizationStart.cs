/*
 * Result of starting an authorization: an outcome, plus a request id, expiry and namespace that
 * may each be null.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthAuthorizationStart(
    OAuthAuthorizationStartOutcome Outcome,
    Guid? RequestId,
    DateTimeOffset? ExpiresUtc,
    string? Namespace)
{
    /// <summary>
    /// Builds a result that carries only the outcome, with request id, expiry and namespace all
    /// null.
    /// </summary>
    public static OAuthAuthorizationStart Failed(OAuthAuthorizationStartOutcome outcome)
    {
        return new OAuthAuthorizationStart(outcome, null, null, null);
    }
}
