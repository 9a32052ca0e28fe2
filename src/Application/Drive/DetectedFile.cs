namespace PririVel.Application.Drive;

/// <summary>
/// A file found in a scanned Drive folder; ParentId is its first parent folder.
/// </summary>
public sealed record DetectedFile(
    string Id,
    string Name,
    string MimeType,
    string? ParentId,
    DateTime? CreatedUtc,
    DateTime? ModifiedUtc);
