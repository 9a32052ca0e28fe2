/*
 * Ties a consumed code to its grant and request; client, redirect URI and challenge may be null.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthConsumedCode(
    Guid GrantId,
    Guid RequestId,
    string? ClientId,
    string? RedirectUri,
    string? CodeChallenge);
