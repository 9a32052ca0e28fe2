using Google.Apis.Drive.v3;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Construye y aplica el renombrado estándar de un archivo en Google
    /// Drive a partir de los datos extraídos por la IA de la factura.
    /// </summary>
    public interface IInvoiceRenamer
    {
        /// <summary>
        /// Construye el nuevo nombre canónico a partir de los datos de la factura.
        /// Formato: <c>{YYYY-MM-DD}_{cif}_{numFactura}.{ext}</c> o
        /// <c>{YYYY-MM-DD}_{emisorNorm}_{numFactura}.{ext}</c>. La extensión se
        /// conserva del nombre original.
        /// </summary>
        Task<string> BuildNewNameAsync(
            string? extractedInvoiceJson,
            string? originalFileName,
            CancellationToken ct);

        /// <summary>
        /// Kept separate from BuildNewNameAsync so a name can be computed without a DriveService;
        /// this call needs one, plus the file id.
        /// </summary>
        Task RenameAsync(
            DriveService drive,
            string fileId,
            string newName,
            CancellationToken ct);
    }
}
