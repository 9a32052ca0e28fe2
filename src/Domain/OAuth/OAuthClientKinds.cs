/*
 * Lowercase string constants for the two client kinds: confidential and cimd.
 */
namespace PririVel.Domain.OAuth;

public static class OAuthClientKinds
{
    public const string Confidential = "confidential";
    public const string Cimd = "cimd";
}
