/*
 * Exception for an upload whose content hash already exists for a tenant. It carries the tenant,
 * the hash and the existing upload status both in its message and as properties that callers can
 * inspect.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementUploadDuplicateContentException : InvalidOperationException
{
    public BankStatementUploadDuplicateContentException(
        string tenantId,
        string contentSha256,
        BankStatementUploadStatus existingStatus)
        : base($"Bank statement upload already exists for tenant='{tenantId}' with content_sha256='{contentSha256}' and status='{existingStatus}'.")
    {
        TenantId = tenantId;
        ContentSha256 = contentSha256;
        ExistingStatus = existingStatus;
    }

    public string TenantId { get; }
    public string ContentSha256 { get; }
    public BankStatementUploadStatus ExistingStatus { get; }
}
