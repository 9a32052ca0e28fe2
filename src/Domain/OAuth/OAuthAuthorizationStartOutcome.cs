/*
 * Result of starting an authorization request: created, or which input was invalid.
 */
namespace PririVel.Domain.OAuth;

public enum OAuthAuthorizationStartOutcome
{
    Created,
    InvalidClient,
    InvalidRedirectUri,
    InvalidTarget,
    InvalidScope,
    InvalidRequest,
}
