/*
 * Links one e-Fatura import row to one document file for a tenant, recording how the match arose
 * and the reasons behind it.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentMatch
{
    public Guid? Id { get; set; }

    public required string TenantId { get; init; }

    public required Guid EFaturaImportRowId { get; init; }
    public required Guid DocumentFileId { get; init; }

    /// <summary>
    /// Status and the Removed fields are settable, so a removal is written onto the same object
    /// while the row and document link stays fixed.
    /// </summary>
    public EFaturaDocumentMatchStatus Status { get; set; }
    public required EFaturaDocumentMatchOrigin MatchOrigin { get; init; }

    public required IReadOnlyList<string> MatchReasons { get; init; }

    public string? CreatedByUserId { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
    public string? RemovedByUserId { get; set; }
    public DateTimeOffset? RemovedUtc { get; set; }
}
