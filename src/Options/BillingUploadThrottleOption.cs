/*
 * Mutable settings with the same four fields as the throttle policy, each defaulted.
 */
namespace PririVel.Options;

public sealed class BillingUploadThrottleOption
{
    public string PlanKey { get; set; } = "advanced";
    public int WindowDaysBeforeMonthEnd { get; set; } = 4;
    public int LimitedBatch { get; set; } = 5;
    /// <summary>
    /// A default of 500 milliseconds is half a second.
    /// </summary>
    public int DelayMs { get; set; } = 500;
}
