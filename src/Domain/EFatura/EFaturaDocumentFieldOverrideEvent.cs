/*
 * Records one field-level override on a document tied to an e-Fatura match, with before and after
 * values held as JSON strings, an optional reason and a dedup key.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentFieldOverrideEvent
{
    /// <summary>
    /// Only Id is settable; every other member is init-only, so an event is fixed once it is built.
    /// </summary>
    public Guid? Id { get; set; }

    public required string TenantId { get; init; }

    public required Guid DocumentFileId { get; init; }
    public required Guid EFaturaMatchId { get; init; }

    public required string FieldName { get; init; }
    public required string Action { get; init; }

    public required Guid SourceEntityId { get; init; }

    public string? BeforeValueJson { get; init; }
    public string? AfterValueJson { get; init; }
    public string? DecisionReason { get; init; }

    /// <summary>
    /// DedupKey is required, but its format is left entirely to whoever creates the event.
    /// </summary>
    public required string DedupKey { get; init; }
    public string? CreatedByUserId { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
}
