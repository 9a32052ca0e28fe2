/*
 * Finds Google Drive folders by id or by name, and finds or creates year/month folders. The root
 * of those month folders is given either by its name or by its id. The caller supplies the
 * DriveService on every async call, and GetLisbonYearMonth is the one synchronous member.
 */
using PririVel.Google.Drive;

namespace PririVel.Abstractions.Google
{
    public interface IDriveFolderResolver
    {
        Task<DriveFolderInfo> GetFolderInfoByIdAsync(global::Google.Apis.Drive.v3.DriveService drive, string folderId, CancellationToken ct);
        (int Year, int Month) GetLisbonYearMonth();
        Task<bool> FolderExistsByIdAsync(global::Google.Apis.Drive.v3.DriveService drive, string folderId, CancellationToken ct);
        /// <summary>
        /// The parent id is nullable, so a name lookup can be made without naming a parent.
        /// </summary>
        Task<string> FindFolderIdByNameAsync(global::Google.Apis.Drive.v3.DriveService drive, string folderName, string? parentId, CancellationToken ct);
        Task<string> EnsureFolderByNameAsync(global::Google.Apis.Drive.v3.DriveService drive, string folderName, string? parentFolderId, CancellationToken ct);
        /// <summary>
        /// The root is located by its name here, with year and month passed explicitly.
        /// </summary>
        Task<string> EnsureMonthFolderIdAsync(global::Google.Apis.Drive.v3.DriveService drive, string rootFolderName, int year, int month, CancellationToken ct);
        /// <summary>
        /// Same as the name-based variant, but the root is given by its id.
        /// </summary>
        Task<string> EnsureMonthFolderIdUnderRootAsync(global::Google.Apis.Drive.v3.DriveService drive, string rootFolderId, int year, int month, CancellationToken ct);
        /// <summary>
        /// Takes no year or month, unlike its siblings, so the month is chosen inside the resolver.
        /// </summary>
        Task<string> ResolveCurrentMonthFolderIdAsync(global::Google.Apis.Drive.v3.DriveService drive, string rootFolderName, CancellationToken ct);
        Task<string> ResolveMonthFolderIdAsync(global::Google.Apis.Drive.v3.DriveService drive, string rootFolderName, int year, int month, CancellationToken ct);
        Task<string> ResolveMonthFolderIdUnderRootAsync(global::Google.Apis.Drive.v3.DriveService drive, string rootFolderId, int year, int month, CancellationToken ct);
    }
}
