/*
 * Uploads a stream as a named file with a content type into a given Drive folder, through a
 * caller-supplied DriveService, and returns the upload result.
 */
using PririVel.Google.Drive;

namespace PririVel.Abstractions.Google
{
    public interface IGoogleDriveFileService
    {
        Task<DriveUploadResult> UploadFileAsync(
            global::Google.Apis.Drive.v3.DriveService drive,
            string folderId,
            string fileName,
            Stream content,
            string contentType,
            CancellationToken ct = default);
    }
}
