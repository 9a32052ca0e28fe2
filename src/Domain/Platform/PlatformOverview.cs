namespace PririVel.Domain.Platform;

/// <summary>
/// Lean "how's the platform doing" summary on the platform-admin dashboard. Counts
/// only — this is just the at-a-glance KPI strip.
/// </summary>
public sealed record PlatformOverview(
    int FirmCount,
    int PendingVerificationCount,
    int VerifiedFirmCount,
    int DisabledUserCount,
    int ActiveRuleCount,
    int InactiveRuleCount,
    int NeverVerifiedRuleCount);
