/*
 * Exception for importing a file whose SHA-256 content hash matches an existing import of the same
 * tenant, exposing tenant and hash for handlers.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaImportDuplicateContentException : InvalidOperationException
{
    public EFaturaImportDuplicateContentException(string tenantId, string contentSha256)
        : base(
            $"e-Fatura import already exists for tenant='{tenantId}' with content_sha256='{contentSha256}'.")
    {
        TenantId = tenantId;
        ContentSha256 = contentSha256;
    }

    public string TenantId { get; }
    public string ContentSha256 { get; }
}
