/*
 * Pairs a mirrored file's current year and month with its issue date.
 */
using System;

namespace PririVel.Domain.Drive;

public sealed record DriveMirrorRelocationCandidate(
    Guid MirrorId,
    Guid DocumentFileId,
    string TenantId,
    string UserId,
    string DriveFileId,
    int CurrentYear,
    int CurrentMonth,
    DateTime IssueDate)
{
    /// <summary>
    /// The target always comes from IssueDate, regardless of CurrentYear and CurrentMonth.
    /// </summary>
    public int TargetYear => IssueDate.Year;
    public int TargetMonth => IssueDate.Month;
}
