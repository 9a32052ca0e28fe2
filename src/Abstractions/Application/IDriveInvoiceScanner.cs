using Google.Apis.Drive.v3;
using PririVel.Application.Drive;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Abstracción para el escaneo de archivos en Google Drive.
    /// Separada de <see cref="IHttpFileDownloader"/> para permitir probar
    /// la búsqueda sin depender de la descarga.
    /// </summary>
    public interface IDriveInvoiceScanner
    {
        /// <summary>Lista todos los archivos de la carpeta (o de una carpeta compartida).</summary>
        Task<IReadOnlyList<DetectedFile>> FindFilesAsync(
            DriveService drive, string folderId, bool pdfOnly, CancellationToken ct);

        /// <summary>
        /// C3 — variante del deep-poll con filtro server-side. Le pasa una query
        /// <c>modifiedTime &gt;= lastSeenUtc - margen</c> a la API de Drive para que el
        /// usuario de Service Account de fiscalrecords cobre el caso UC-179 sin pagar
        /// el escaneo completo recursivo. Si <paramref name="lastSeenUtc"/> es null
        /// (caso del cursor bootstrap) se cae contra la implementación recursiva.
        /// </summary>
        Task<IReadOnlyList<DetectedFile>> FindFilesIncrementalAsync(
            DriveService drive,
            string folderId,
            bool pdfOnly,
            DateTime? lastSeenUtc,
            CancellationToken ct);
    }
}
