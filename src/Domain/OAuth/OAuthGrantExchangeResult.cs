/*
 * Outcome of a grant exchange, carrying grant, user, client, resource and scopes when present.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthGrantExchangeResult(
    OAuthExchangeOutcome Outcome,
    Guid? GrantId,
    string? UserId,
    string? ClientId,
    string? Resource,
    IReadOnlyList<string> Scopes)
{
    /// <summary>
    /// Failure keeps only the outcome, and its scopes are empty, never null.
    /// </summary>
    public static OAuthGrantExchangeResult Failed(OAuthExchangeOutcome outcome) =>
        new(outcome, null, null, null, null, Array.Empty<string>());
}
