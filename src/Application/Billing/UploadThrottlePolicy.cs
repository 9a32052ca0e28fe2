/*
 * Immutable record grouping a plan key, month-end window, batch limit and millisecond delay.
 */
namespace PririVel.Application.Billing;

public sealed record UploadThrottlePolicy(
    string PlanKey,
    int WindowDaysBeforeMonthEnd,
    int LimitedBatch,
    int DelayMs);
