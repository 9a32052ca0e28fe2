/*
 * Result of an exchange: valid, or rejected for its grant or scope.
 */
namespace PririVel.Domain.OAuth;

public enum OAuthExchangeOutcome
{
    Valid,
    InvalidGrant,
    InvalidScope,
}
