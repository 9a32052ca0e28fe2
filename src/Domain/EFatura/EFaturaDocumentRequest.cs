/*
 * Represents a request for the document that backs one e-Fatura row, tracking its status, how it
 * was resolved and when a reminder was last sent.
 */
namespace PririVel.Domain.EFatura;

/// <summary>
/// Left unsealed so EFaturaDocumentRequestItem can extend it with row details.
/// </summary>
public class EFaturaDocumentRequest
{
    public Guid? Id { get; init; }
    public required string TenantId { get; init; }
    public required Guid EFaturaImportRowId { get; init; }
    public string? AccountingRelationshipId { get; init; }
    public required string CreatedByUserId { get; init; }
    /// <summary>
    /// Status is not required, so it takes the enum's zero value when omitted.
    /// </summary>
    public EFaturaDocumentRequestStatus Status { get; init; }
    public Guid? ResolvedDocumentFileId { get; init; }
    public Guid? ResolvedMatchId { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? ResolvedUtc { get; init; }
    public DateTimeOffset? LastReminderSentUtc { get; init; }
}
