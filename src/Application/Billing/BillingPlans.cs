/*
 * Canonical uppercase plan keys, plus a mapping from free-form input onto them.
 */
namespace PririVel.Application.Billing;

public static class BillingPlans
{
    public const string Free = "FREE";
    public const string Essential = "ESSENTIAL";
    public const string Professional = "PROFESSIONAL";
    public const string Advanced = "ADVANCED";

    /// <summary>
    /// Trims and upper-cases the input; null or unknown values fall back to Free, e.g. " essential
    /// " gives ESSENTIAL.
    /// </summary>
    public static string Normalize(string? plan)
    {
        return plan?.Trim().ToUpperInvariant() switch
        {
            Free => Free,
            Essential => Essential,
            Professional => Professional,
            Advanced => Advanced,
            _ => Free
        };
    }
}
