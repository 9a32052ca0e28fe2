/*
 * Record pairing a reason text with a count, compared by value.
 */
namespace PririVel.Domain.Drive;

public sealed record DriveMirrorBlockedCount(string Reason, int Count);
