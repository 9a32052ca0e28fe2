/*
 * Exception raised when linking a row and a document where one side already has an active match.
 * It derives from InvalidOperationException, so handlers for that type catch it too.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentMatchConflictException : InvalidOperationException
{
    public EFaturaDocumentMatchConflictException(
        string tenantId,
        Guid efaturaImportRowId,
        Guid documentFileId)
        : base(
            $"e-Fatura document match conflict for tenant='{tenantId}' row='{efaturaImportRowId}' " +
            $"document='{documentFileId}': one side already has an active match.")
    {
        // The identifiers are kept as properties so handlers can act on them without parsing the
        // message text.
        TenantId = tenantId;
        EFaturaImportRowId = efaturaImportRowId;
        DocumentFileId = documentFileId;
    }

    public string TenantId { get; }
    public Guid EFaturaImportRowId { get; }
    public Guid DocumentFileId { get; }
}
