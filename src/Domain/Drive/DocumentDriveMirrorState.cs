/*
 * Immutable snapshot of one document's Drive mirror: its status, Drive file id, last error and
 * target year and month.
 */
namespace PririVel.Domain.Drive;

public sealed record DocumentDriveMirrorState(
    Guid Id,
    string Status,
    string? DriveFileId,
    string? LastError,
    int TargetYear,
    int TargetMonth);
