/*
 * Result of a token request: issued, or rejected for its grant or target.
 */
namespace PririVel.Domain.OAuth;

public enum OAuthTokenOutcome
{
    Issued,
    InvalidGrant,
    InvalidTarget,
}
