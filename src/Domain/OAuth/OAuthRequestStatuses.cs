/*
 * Lowercase string values for a request's status: pending, approved, or denied.
 */
namespace PririVel.Domain.OAuth;

public static class OAuthRequestStatuses
{
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Denied = "denied";
}
