/*
 * Upload ticket limits, with MaxBytes defaulting to 20 * 1024 * 1024 = 20,971,520 bytes and a
 * 600-second lifetime.
 */
namespace PririVel.Options;

public sealed class UploadTicketOptions
{
    public int TtlSeconds { get; set; } = 600;
    public int MaxBytes { get; set; } = 20 * 1024 * 1024;
    public int MaxPendingPerUser { get; set; } = 10;
    public int LeaseSeconds { get; set; } = 120;
    public int RetentionHours { get; set; } = 24;
}
