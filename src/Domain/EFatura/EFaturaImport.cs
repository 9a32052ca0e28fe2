/*
 * Describes one uploaded e-Fatura file for a tenant: who imported it, its original name, content
 * hash and stored path, and its status with row counts.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaImport
{
    public Guid? Id { get; set; }

    public required string TenantId { get; init; }
    public required string ImportedByUserId { get; init; }
    public required string OriginalFileName { get; init; }
    public required string ContentSha256 { get; init; }
    public required string SourceFileRelativePath { get; init; }

    /// <summary>
    /// Status and the counts can change after creation; the class keeps no link between RowCount
    /// and the accepted and rejected counts.
    /// </summary>
    public required EFaturaImportStatus Status { get; set; }
    public required int RowCount { get; set; }
    public required int AcceptedRowCount { get; set; }
    public required int RejectedRowCount { get; set; }

    public DateTime CreatedUtc { get; init; }
}
