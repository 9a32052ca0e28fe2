/*
 * Refresh-token timing, defaulting to 30 sliding days, 90 absolute days and a 30-second reuse
 * grace.
 */
namespace PririVel.Options;

public sealed class RefreshTokenOptions
{
    public int SlidingDays { get; set; } = 30;
    public int AbsoluteDays { get; set; } = 90;
    public int ReuseGraceSeconds { get; set; } = 30;
    public int RotatedRetentionDays { get; set; } = 7;
}
