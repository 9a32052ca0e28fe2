/*
 * Describes one tenant closure request, its reactivation deadline and outcome timestamps, plus the
 * default window and reminder constants.
 */
namespace PririVel.Domain.Tenancy;

public sealed record TenantClosure(
    Guid Id,
    string TenantId,
    string RequestedByUserId,
    string Reason,
    TenantClosureStatus Status,
    DateTimeOffset RequestedUtc,
    DateTimeOffset ReactivateUntilUtc,
    DateTimeOffset? ReactivatedUtc,
    string? ReactivatedByUserId,
    DateTimeOffset? FinalizedUtc,
    TenantClosureSteps Steps);

public static class TenantClosurePolicy
{
    public static readonly TimeSpan DefaultReactivationWindow = TimeSpan.FromDays(90);
    /// <summary>
    /// Days before the deadline; within a 90-day window these fall 76 and 87 days in.
    /// </summary>
    public static readonly int[] ReminderDaysBeforeDeadline = [14, 3];
}
