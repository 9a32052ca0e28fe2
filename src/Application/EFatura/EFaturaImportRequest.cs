/*
 * Input to an e-Fatura CSV import: the tenant, the acting user, an optional accounting
 * relationship, and the uploaded file with its declared name and type.
 */
namespace PririVel.Application.EFatura;

public sealed class EFaturaImportRequest
{
    public required string TenantId { get; init; }

    public required string UserId { get; init; }

    public string? AccountingRelationshipId { get; init; }
    public string? AccountingTenantId { get; init; }

    public required string OriginalFileName { get; init; }

    public required string DeclaredContentType { get; init; }

    /// <summary>
    /// The import service reads Length and resets Position, so this stream must be seekable.
    /// </summary>
    public required Stream Content { get; init; }
}
