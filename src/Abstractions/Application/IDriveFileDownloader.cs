using Google.Apis.Drive.v3;
using PririVel.Domain.Drive;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Descarga un fichero desde una cuenta de Google Drive conectada vía
    /// Service Account. La resolución del <see cref="DriveService"/>
    /// autenticado se delega al consumidor (script o worker), de modo que el
    /// downloader no requiera acoplarse a ningún flujo OAuth interactivo.
    /// </summary>
    public interface IDriveFileDownloader
    {
        /// <summary>
        /// The caller supplies an already-authenticated DriveService, so credential lifetime and
        /// scopes stay with the caller, not the downloader.
        /// </summary>
        Task<DriveDownloadedFile> DownloadFileAsync(
            DriveService drive,
            string fileId,
            CancellationToken ct);
    }
}
