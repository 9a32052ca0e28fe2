/*
 * Finds or creates a Google Drive folder path of root, year and month, where the month folder is
 * named by PortugueseMonthName. The Resolve methods only search and return null as soon as a level
 * is missing, while the Ensure methods search each level and create it when absent. Every name
 * lookup goes through FindFolderIdByNameAsync, which builds a Drive search query and runs it
 * through ListFolderCandidatesAsync. The current month is taken from Lisbon local time, not UTC.
 */
using Google.Apis.Drive.v3;
using PririVel.Abstractions.Google;
using PririVel.Common.Text;
using PririVel.Google.Drive;

namespace PririVel.Application.Google;

public sealed class DriveFolderResolver : IDriveFolderResolver
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";

    public async Task<DriveFolderInfo?> GetFolderInfoByIdAsync(DriveService drive, string folderId, CancellationToken ct)
    {
        var get = drive.Files.Get(folderId);
        // The checks below read mimeType and trashed, so both must stay in this field list or they
        // would come back null.
        get.Fields = "id,name,mimeType,trashed,parents";
        // Without this flag, folders that live in shared drives are not returned by the get.
        get.SupportsAllDrives = true;
        try
        {
            var file = await get.ExecuteAsync(ct);
            if (file is null
                || string.IsNullOrWhiteSpace(file.Id)
                || file.Trashed == true
                || !string.Equals(file.MimeType, FolderMimeType, StringComparison.Ordinal))
            {
                return null;
            }

            // Only the first parent is kept; it is null when Drive returns no parents.
            return new DriveFolderInfo(file.Id, file.Name ?? string.Empty, file.Parents?.FirstOrDefault());
        }
        catch
        {
            return null;
        }
    }

    public (int Year, int Month) GetLisbonYearMonth()
    {
        // Windows uses its own zone ids, and other systems use the IANA id. Converting UtcNow
        // gives the local calendar month: while the zone is one hour ahead of UTC, 23:30 UTC on a
        // month's last day already counts as the next month.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "GMT Standard Time" : "Europe/Lisbon");
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        return (now.Year, now.Month);
    }

    public Task<string?> ResolveCurrentMonthFolderIdAsync(DriveService drive, string rootFolderName, CancellationToken ct)
    {
        var (year, month) = GetLisbonYearMonth();
        return ResolveMonthFolderIdAsync(drive, rootFolderName, year, month, ct);
    }

    public async Task<string> EnsureMonthFolderIdAsync(
        DriveService drive,
        string rootFolderName,
        int year,
        int month,
        CancellationToken ct)
    {
        // With no parent id, the search matches a same-named folder anywhere the account can see,
        // and a new root is created with no parent.
        var rootId = await EnsureFolderByNameAsync(drive, rootFolderName, parentId: null, ct);
        return await EnsureMonthFolderIdUnderRootAsync(drive, rootId, year, month, ct);
    }

    public async Task<string> EnsureMonthFolderIdUnderRootAsync(
        DriveService drive,
        string rootFolderId,
        int year,
        int month,
        CancellationToken ct)
    {
        // The year folder's name is just the year's decimal digits.
        var yearId = await EnsureFolderByNameAsync(drive, year.ToString(), rootFolderId, ct);
        var monthName = PortugueseMonthName.FromMonth(month);
        return await EnsureFolderByNameAsync(drive, monthName, yearId, ct);
    }

    public async Task<string?> ResolveMonthFolderIdAsync(
        DriveService drive,
        string rootFolderName,
        int year,
        int month,
        CancellationToken ct)
    {
        var rootId = await FindFolderIdByNameAsync(drive, rootFolderName, null, ct);
        if (string.IsNullOrWhiteSpace(rootId))
            return null;

        return await ResolveMonthFolderIdUnderRootAsync(drive, rootId, year, month, ct);
    }

    public async Task<string?> ResolveMonthFolderIdUnderRootAsync(
        DriveService drive,
        string rootFolderId,
        int year,
        int month,
        CancellationToken ct)
    {
        var yearId = await FindFolderIdByNameAsync(drive, year.ToString(), rootFolderId, ct);
        if (string.IsNullOrWhiteSpace(yearId))
            return null;

        var monthName = PortugueseMonthName.FromMonth(month);
        var monthId = await FindFolderIdByNameAsync(drive, monthName, yearId, ct);
        if (!string.IsNullOrWhiteSpace(monthId))
            return monthId;

        // These are tried only when the plain month name is not found. For month 3 with name M
        // they are "03", "3", "03 - M" and "03-M", in that order.
        // EnsureMonthFolderIdUnderRootAsync does not try them, so it looks only for the plain
        // name.
        foreach (var candidate in MonthFolderCandidates(month, monthName))
        {
            monthId = await FindFolderIdByNameAsync(drive, candidate, yearId, ct);
            if (!string.IsNullOrWhiteSpace(monthId))
                return monthId;
        }

        return null;
    }

    public async Task<bool> FolderExistsByIdAsync(DriveService drive, string folderId, CancellationToken ct) =>
        await GetFolderInfoByIdAsync(drive, folderId, ct) is not null;

    public async Task<string?> FindFolderIdByNameAsync(
        DriveService drive,
        string folderName,
        string? parentId,
        CancellationToken ct)
    {
        // ListFolderCandidatesAsync joins these clauses with " and ". The name is escaped so a
        // quote or backslash in it cannot end the string literal early.
        var baseQ = new List<string>
        {
            "mimeType='" + FolderMimeType + "'",
            "trashed=false",
            "name='" + EscapeQueryLiteral(folderName) + "'"
        };

        if (!string.IsNullOrWhiteSpace(parentId))
        {
            var qWithParent = new List<string>(baseQ)
            {
                "'" + parentId + "' in parents"
            };

            // When several folders match, the first one in the order Drive returns wins.
            var fromParentQuery = await ListFolderCandidatesAsync(drive, qWithParent, includeParents: false, ct);
            var parentMatch = fromParentQuery.FirstOrDefault()?.Id;
            if (!string.IsNullOrWhiteSpace(parentMatch))
                return parentMatch;

            // Fallback: Some shared folders can be returned with inconsistent containment semantics.
            // We verify parent ownership from file metadata before accepting the folder.
            var candidates = await ListFolderCandidatesAsync(drive, baseQ, includeParents: true, ct);
            // The second query drops the parent clause and asks for parents, so containment is
            // checked here by exact id instead. Only the first page of up to 100 same-named
            // folders is examined.
            return candidates.FirstOrDefault(f =>
                    f.Parents?.Any(p => string.Equals(p, parentId, StringComparison.Ordinal)) == true)?
                .Id;
        }

        // With no parent given, any non-trashed folder with this name matches.
        var fallback = await ListFolderCandidatesAsync(drive, baseQ, includeParents: false, ct);
        return fallback.FirstOrDefault()?.Id;
    }

    public async Task<string> EnsureFolderByNameAsync(
        DriveService drive,
        string folderName,
        string? parentId,
        CancellationToken ct)
    {
        var existingId = await FindFolderIdByNameAsync(drive, folderName, parentId, ct);
        if (!string.IsNullOrWhiteSpace(existingId))
            return existingId;

        // The global:: prefix is needed because inside this namespace "Google" resolves to
        // PririVel.Application.Google.
        var metadata = new global::Google.Apis.Drive.v3.Data.File
        {
            Name = folderName,
            MimeType = FolderMimeType,
            Parents = string.IsNullOrWhiteSpace(parentId) ? null : [parentId]
        };
        var create = drive.Files.Create(metadata);
        create.Fields = "id";
        var file = await create.ExecuteAsync(ct);
        // An empty id is turned into an exception, so callers never receive a blank folder id.
        if (string.IsNullOrWhiteSpace(file?.Id))
            throw new InvalidOperationException("Failed to create Google Drive folder '" + folderName + "'.");

        return file.Id;
    }

    private static async Task<IReadOnlyList<global::Google.Apis.Drive.v3.Data.File>> ListFolderCandidatesAsync(
        DriveService drive,
        IReadOnlyList<string> qParts,
        bool includeParents,
        CancellationToken ct)
    {
        var request = drive.Files.List();
        request.Q = string.Join(" and ", qParts);
        request.Fields = includeParents ? "files(id,name,parents)" : "files(id,name)";
        // Only one page is read, with no paging.
        request.PageSize = 100;
        request.SupportsAllDrives = true;
        // Both flags are needed to list items from shared drives; Spaces limits results to the
        // user's regular Drive storage.
        request.IncludeItemsFromAllDrives = true;
        request.Spaces = "drive";

        var list = await request.ExecuteAsync(ct);
        // A missing file list becomes an empty list, so callers can call FirstOrDefault without a
        // null check.
        return list.Files?.ToList() ?? [];
    }

    private static IEnumerable<string> MonthFolderCandidates(int month, string monthName)
    {
        var zeroPad = month.ToString("00");
        var plain = month.ToString();
        yield return zeroPad;
        yield return plain;
        yield return zeroPad + " - " + monthName;
        yield return zeroPad + "-" + monthName;
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added before quotes are not doubled again;
    /// for example, a'b becomes a\'b.
    /// </summary>
    private static string EscapeQueryLiteral(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
