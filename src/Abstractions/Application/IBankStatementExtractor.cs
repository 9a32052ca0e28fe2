/*
 * Turns an uploaded file's bytes, name and MIME type into a JSON string, with the tenant
 * identified by NIF and an optional extraction context.
 */
namespace PririVel.Abstractions.Application
{
    public interface IBankStatementExtractor
    {
        Task<string> ExtractBankStatementJsonAsync(
            byte[] fileBytes,
            string fileName,
            string mimeType,
            CancellationToken ct,
            string tenantNif,
            string? extractionContextJson = null);
    }
}
