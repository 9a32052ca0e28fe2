/*
 * Relocation outcome, where the destination folder and new name default to null when omitted.
 */
namespace PririVel.Domain.Drive;

public sealed record DriveRelocationResult(
    DriveRelocationStatus Status,
    string? DestinationFolderId = null,
    string? NewName = null);
