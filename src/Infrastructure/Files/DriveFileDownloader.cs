using Google.Apis.Download;
using Google.Apis.Drive.v3;
using PririVel.Abstractions.Application;
using PririVel.Domain.Drive;

namespace PririVel.Infrastructure.Files;

/// <summary>
/// Reads a Drive file's metadata, then its content, through the caller's DriveService.
/// </summary>
public sealed class DriveFileDownloader : IDriveFileDownloader
{
    public async Task<DriveDownloadedFile> DownloadFileAsync(DriveService drive, string fileId, CancellationToken ct)
    {
        var get = drive.Files.Get(fileId);
        get.Fields = "id,name,mimeType,createdTime";
        get.SupportsAllDrives = true;
        var file = await get.ExecuteAsync(ct);

        using var content = new MemoryStream();
        var progress = await get.DownloadAsync(content, ct);
        // A failed download is reported with the library's exception, or its status when none is
        // attached.
        if (progress.Status != DownloadStatus.Completed)
            throw progress.Exception ?? new IOException($"Drive download of {fileId} ended as {progress.Status}.");

        return new DriveDownloadedFile(
            file.Id ?? fileId,
            file.Name ?? fileId,
            file.MimeType ?? "application/octet-stream",
            file.CreatedTimeDateTimeOffset?.UtcDateTime,
            content.ToArray());
    }
}
