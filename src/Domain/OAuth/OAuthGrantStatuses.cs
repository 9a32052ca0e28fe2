/*
 * Lowercase string values for a grant's status: active or revoked.
 */
namespace PririVel.Domain.OAuth;

public static class OAuthGrantStatuses
{
    public const string Active = "active";
    public const string Revoked = "revoked";
}
