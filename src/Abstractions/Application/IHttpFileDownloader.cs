using PririVel.Domain.Drive;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Descarga un fichero accesible por URL públicamente. Útil cuando el
    /// PDF/JPG ya está expuesto por HTTP y no necesitamos autenticar nada.
    /// En FR la variante con Service Account/Drive vive en
    /// <see cref="IDriveFileDownloader"/>; esta es la cara simple usada por
    /// el processor cuando solo recibimos <c>DriveDownloadUrl</c>.
    /// </summary>
    public interface IHttpFileDownloader
    {
        /// <summary>
        /// Returns the same DriveDownloadedFile type as IDriveFileDownloader, so callers can switch
        /// downloaders. fallbackName may be null.
        /// </summary>
        Task<DriveDownloadedFile> DownloadFileAsync(
            string url,
            string fileId,
            string? fallbackName,
            CancellationToken ct);
    }
}
