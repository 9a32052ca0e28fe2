using PririVel.Application.Invoices;
using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Extracts invoice data from a file as JSON; tenantNif may be null when no reliable tenant
    /// identity exists.
    /// </summary>
    public interface IInvoiceExtractor
    {
        /// <param name="tenantNif">
        /// Tenant's CNPJ/CPF passed as a hint to the robust extractor for TOMADOR disambiguation
        /// in generic and RJ/NFS-e layouts. Pass <c>null</c> when the caller has no reliable
        /// tenant identity (avulsa flow); implementations fall back to role-label detection.
        /// </param>
        Task<string> ExtractInvoiceJsonAsync(
            byte[] fileBytes,
            string fileName,
            string mimeType,
            CancellationToken ct,
            string? tenantNif);

        // Default implementation allows legacy mocks to remain valid
        public async Task<InvoiceExtractionResult> ExtractInvoiceAsync(
            byte[] fileBytes,
            string fileName,
            string mimeType,
            CancellationToken ct,
            string? tenantNif)
        {
            // Any exception or cancellation from the JSON call propagates unchanged; no wrapping
            // here.
            var json = await ExtractInvoiceJsonAsync(fileBytes, fileName, mimeType, ct, tenantNif);
            // Only ExtractedJson is filled; implementers needing other result fields must override
            // this method.
            return new InvoiceExtractionResult { ExtractedJson = json };
        }
    }
}
