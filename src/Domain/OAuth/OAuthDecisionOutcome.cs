/*
 * Result of a decision: approved, denied, not found, or not eligible.
 */
namespace PririVel.Domain.OAuth;

public enum OAuthDecisionOutcome
{
    Approved,
    Denied,
    NotFound,
    NotEligible,
}
