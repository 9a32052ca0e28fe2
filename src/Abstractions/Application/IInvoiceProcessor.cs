using Google.Apis.Drive.v3;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Lógica central de procesamiento de una factura:
    /// descarga del archivo de Drive → extracción IA → parsing.
    /// </summary>
    public interface IInvoiceProcessor
    {
        /// <summary>
        /// Drive access is injected as a DriveService, so authentication stays with the caller.
        /// </summary>
        Task<InvoiceProcessResult> ProcessAsync(
            DriveService drive,
            InvoiceReprocessable candidate,
            CancellationToken ct);
    }
}
