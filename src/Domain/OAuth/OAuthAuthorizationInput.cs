/*
 * Immutable value holding one authorization request: client, redirect target, resource, requested
 * scopes, PKCE challenge and method, and state.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthAuthorizationInput(
    string ClientId,
    string RedirectUri,
    string Resource,
    IReadOnlyCollection<string> Scopes,
    string CodeChallenge,
    string CodeChallengeMethod,
    string State);
