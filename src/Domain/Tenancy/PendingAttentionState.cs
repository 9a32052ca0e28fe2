/*
 * Decides whether a pending-work badge shows, reminding again 36 hours after the last view.
 */
namespace PririVel.Domain.Tenancy;

public sealed record PendingAttentionState(
    int ActiveCount,
    bool ShowBadge,
    DateTimeOffset? LastViewedUtc,
    DateTimeOffset? NextReminderUtc);

public static class PendingAttentionPolicy
{
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromHours(36);

    public static PendingAttentionState Evaluate(
        int activeCount,
        DateTimeOffset? lastViewedUtc,
        DateTimeOffset nowUtc)
    {
        // Negative counts are clamped to zero, so they never show a badge.
        var normalized = Math.Max(0, activeCount);
        var next = lastViewedUtc.HasValue ? lastViewedUtc.Value.Add(ReminderInterval) : (DateTimeOffset?)null;
        // Shows when work is pending and either it was never viewed or the reminder time has
        // passed; for example, a view at 10:00 gives a next reminder at 22:00 the following day.
        var show = normalized > 0 && (next is null || nowUtc >= next.Value);
        return new(normalized, show, lastViewedUtc, next);
    }
}
