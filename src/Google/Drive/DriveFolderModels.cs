using System;

namespace PririVel.Google.Drive;

/// <summary>
/// A Drive folder found by id or by name; ParentId is its first parent, or null when Drive lists
/// none.
/// </summary>
public sealed record DriveFolderInfo(string Id, string Name, string? ParentId);

/// <summary>
/// The file Drive created for an upload; CreatedUtc is null when Drive returns no created time.
/// </summary>
public sealed record DriveUploadResult(string Id, string Name, string? ParentId, DateTime? CreatedUtc);

/// <summary>
/// The company, year and month folders ensured under the app root.
/// </summary>
public sealed record DriveFolderStructureResult(string RootFolderId, string YearFolderId, string MonthFolderId);
