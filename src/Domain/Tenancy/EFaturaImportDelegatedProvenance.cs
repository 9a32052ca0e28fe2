namespace PririVel.Domain.Tenancy;

/// <summary>
/// Stamped on an e-fatura import performed by an accounting firm staffer under
/// an active delegation — records which firm and which staffer initiated it.
/// </summary>
public sealed class EFaturaImportDelegatedProvenance
{
    /// <summary>
    /// Identifies the relationship and staffer behind the import, independent of the display name
    /// below.
    /// </summary>
    public required string AccountingRelationshipId { get; init; }
    public required string ActorUserId { get; init; }

    /// <summary>
    /// Denormalised copy of the firm's/corporate's display name at the time of
    /// the import, so the provenance line still reads correctly in the audit
    /// review view even after the underlying firm/relationship is inactive.
    /// </summary>
    public string? AccountingFirmName { get; init; }
    /// <summary>
    /// Defaults to the zero DateTimeOffset when not set, since it is not required.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }
}
