using System.Globalization;
using Google.Apis.Drive.v3;
using PririVel.Abstractions.Application;

namespace PririVel.Application.Drive;

/// <summary>
/// Lists the files under a Drive folder and all its subfolders (the year and month folders under a
/// company root). Google-native documents cannot be downloaded as files, so they are never listed.
/// </summary>
public sealed class DriveInvoiceScanner : IDriveInvoiceScanner
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private const string GoogleNativePrefix = "application/vnd.google-apps.";
    private const string PdfMimeType = "application/pdf";

    /// <summary>
    /// Files modified shortly before the last one seen are listed again, so a change that Drive
    /// stamped a little late is not missed.
    /// </summary>
    private static readonly TimeSpan IncrementalMargin = TimeSpan.FromMinutes(10);

    public async Task<IReadOnlyList<DetectedFile>> FindFilesAsync(DriveService drive, string folderId, bool pdfOnly, CancellationToken ct)
    {
        var files = new List<DetectedFile>();
        var pending = new Queue<string>([folderId]);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!visited.Add(current))
                continue;

            foreach (var item in await ListAsync(drive, $"'{Escape(current)}' in parents and trashed=false", ct))
            {
                if (item.MimeType == FolderMimeType)
                    pending.Enqueue(item.Id);
                else if (Accepts(item, pdfOnly))
                    files.Add(item);
            }
        }

        return files;
    }

    /// <summary>
    /// Walks only the folder tree, then asks Drive once for the files modified since lastSeenUtc
    /// less the margin and keeps those inside that tree. With no lastSeenUtc it runs the full scan.
    /// </summary>
    public async Task<IReadOnlyList<DetectedFile>> FindFilesIncrementalAsync(
        DriveService drive,
        string folderId,
        bool pdfOnly,
        DateTime? lastSeenUtc,
        CancellationToken ct)
    {
        if (lastSeenUtc is null)
            return await FindFilesAsync(drive, folderId, pdfOnly, ct);

        var folders = new HashSet<string>(StringComparer.Ordinal) { folderId };
        var pending = new Queue<string>([folderId]);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            var q = $"'{Escape(current)}' in parents and mimeType='{FolderMimeType}' and trashed=false";
            foreach (var folder in await ListAsync(drive, q, ct))
            {
                if (folders.Add(folder.Id))
                    pending.Enqueue(folder.Id);
            }
        }

        var since = DateTime.SpecifyKind(lastSeenUtc.Value, DateTimeKind.Utc) - IncrementalMargin;
        var modifiedQ = $"mimeType!='{FolderMimeType}' and trashed=false and modifiedTime>='{since.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}'";
        return (await ListAsync(drive, modifiedQ, ct))
            .Where(f => f.ParentId is not null && folders.Contains(f.ParentId) && Accepts(f, pdfOnly))
            .ToList();
    }

    private static bool Accepts(DetectedFile file, bool pdfOnly)
        => pdfOnly
            ? string.Equals(file.MimeType, PdfMimeType, StringComparison.OrdinalIgnoreCase)
            : !file.MimeType.StartsWith(GoogleNativePrefix, StringComparison.Ordinal);

    private static async Task<List<DetectedFile>> ListAsync(DriveService drive, string q, CancellationToken ct)
    {
        var result = new List<DetectedFile>();
        string? pageToken = null;
        do
        {
            var request = drive.Files.List();
            request.Q = q;
            request.Fields = "nextPageToken,files(id,name,mimeType,parents,createdTime,modifiedTime)";
            request.PageSize = 200;
            request.PageToken = pageToken;
            request.SupportsAllDrives = true;
            request.IncludeItemsFromAllDrives = true;
            request.Spaces = "drive";

            var page = await request.ExecuteAsync(ct);
            foreach (var f in page.Files ?? [])
            {
                if (string.IsNullOrWhiteSpace(f.Id))
                    continue;
                result.Add(new DetectedFile(
                    f.Id,
                    f.Name ?? string.Empty,
                    f.MimeType ?? string.Empty,
                    f.Parents?.FirstOrDefault(),
                    f.CreatedTimeDateTimeOffset?.UtcDateTime,
                    f.ModifiedTimeDateTimeOffset?.UtcDateTime));
            }

            pageToken = page.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return result;
    }

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
